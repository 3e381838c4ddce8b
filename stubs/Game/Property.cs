// Stands in for the game's own property types (the game is a host program, not rebuilt here): the places the
// player owns, what is built in them (storage racks among it), and the staff who work there.
using UnityEngine;
using Il2CppSystem.Collections.Generic;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Employees;

namespace Il2CppScheduleOne.Property
{
    public class Property : Il2CppFishNet.Object.NetworkBehaviour
    {
        public static List<Property> OwnedProperties = new List<Property>();
        public string PropertyName = "";
        public bool IsOwned;
        public List<Employee> Employees = new List<Employee>();
        public List<BuildableItem> BuildableItems = new List<BuildableItem>();

        public void SetOwned()
        {
            if (IsOwned) return;
            IsOwned = true;
            OwnedProperties.Add(this);
        }

        /// <summary>Host helper: an owned property of that name at a spot.</summary>
        public static Property Create(string name, Vector3 position)
        {
            var go = new GameObject(name);
            go.transform.position = position;
            var p = go.AddComponent<Property>();
            p.PropertyName = name;
            p.SetOwned();
            return p;
        }

        /// <summary>Host helper: builds a storage rack here (a buildable holding one storage of that many slots).</summary>
        public StorageEntity AddStorage(string name, int slots, Vector3 position)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            go.transform.position = position;
            var b = go.AddComponent<BuildableItem>();
            BuildableItems.Add(b);
            var s = go.AddComponent<StorageEntity>();
            s.Setup(name, slots);
            return s;
        }

        /// <summary>Host helper: hires a worker who belongs here, standing at a spot.</summary>
        public Employee Hire(string id, string first, string last, EEmployeeType type, Vector3 position)
        {
            var go = new GameObject(first + " " + last);
            go.transform.position = position;
            var e = go.AddComponent<Employee>();
            e.ID = id; e.FirstName = first; e.LastName = last; e.EmployeeType = type;
            Employees.Add(e);
            return e;
        }
    }
}

namespace Il2CppScheduleOne.EntityFramework
{
    /// <summary>Something the player built in a property.</summary>
    public class BuildableItem : MonoBehaviour
    {
        public Il2CppSystem.Guid GUID = Il2CppSystem.Guid.NewGuid();
        public bool IsDestroyed;
        public ItemInstance ItemInstance;
    }
}

namespace Il2CppScheduleOne.Employees
{
    public enum EEmployeeType { Botanist, Handler, Chemist, Cleaner }

    public class Employee : NPCs.NPC
    {
        public Il2CppSystem.Guid GUID = Il2CppSystem.Guid.NewGuid();
        public EEmployeeType EmployeeType;
        public bool WorkInProgress;
        /// <summary>Whether they are at work now (the example's world sets it).</summary>
        public bool OnShift = true;

        public void MarkIsWorking() { }
        public bool IsAnyWorkInProgress() { return WorkInProgress; }

        /// <summary>Sends them to a spot; without a navigation engine they are there at once.</summary>
        public void SetDestination(Vector3 position, bool teleportIfFail = false) { transform.position = position; }
    }
}
