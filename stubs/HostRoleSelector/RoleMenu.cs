// Stand-in for the role-selector plug-in: roles register here, one is selected at a time, and F5 opens the menu.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace HostRoleSelector {
[BepInPlugin("local.dramerex.hostroleselector", "Host Role Selector", "1.0.0")]
public sealed class RoleSelectorPlugin : BaseUnityPlugin {
    void Update() {
        if (Input.GetKeyDown(KeyCode.F5)) HostRoleSeries.RoleMenu.Toggle();
    }
}
}

namespace HostRoleSeries {
public static class RoleMenu {
    sealed class Role {
        internal string Id, Name, Description;
        internal int Order;
        internal Func<bool> Available;
        internal Action<bool> Apply;
    }
    static readonly List<Role> roles = new List<Role>();
    static Role selected;

    /// <summary>True while the menu is open: roles' own keys are blocked.</summary>
    public static bool InputBlocked { get; private set; }
    public static string SelectedName => selected?.Name;
    public static IEnumerable<string> RoleNames => roles.OrderBy(r => r.Order).Select(r => r.Name);

    public static void Register(string id, string name, string description, int order, Func<bool> available, Action<bool> apply) {
        roles.RemoveAll(r => r.Id == id);
        roles.Add(new Role { Id = id, Name = name, Description = description, Order = order, Available = available, Apply = apply });
    }

    public static void Unregister(string id) {
        if (selected != null && selected.Id == id) selected = null;
        roles.RemoveAll(r => r.Id == id);
    }

    public static bool IsSelected(string id) => selected != null && selected.Id == id;

    /// <summary>Picks a role by name, or none for null: the role left is told false, the role taken true.</summary>
    public static bool Select(string name) {
        Role next = name == null ? null : roles.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
        if (name != null && (next == null || !next.Available())) return false;
        if (next == selected) return true;
        Role previous = selected;
        selected = next;
        previous?.Apply(false);
        next?.Apply(true);
        Debug.Log("Role: " + (next?.Name ?? "none"));
        return true;
    }

    public static void Toggle() {
        InputBlocked = !InputBlocked;
        Debug.Log(InputBlocked ? "Role menu open: " + string.Join(", ", RoleNames) + "; selected " + (SelectedName ?? "none") : "Role menu closed");
    }

    /// <summary>Forgets every role and closes the menu, as a fresh game start does.</summary>
    public static void Reset() { roles.Clear(); selected = null; InputBlocked = false; }
}
}
