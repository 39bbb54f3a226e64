// Stand-in for the game's network library. Solo by default; a room is simulated here with this machine as its master
// and guests that exist only as roster entries. RPCs are printed; those sent to All also run locally.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Realtime {
public sealed class Player {
    public int ActorNumber { get; }
    public string NickName { get; set; }
    public bool IsMasterClient => ActorNumber == 1;
    public Player(int actorNumber, string nickName) { ActorNumber = actorNumber; NickName = nickName; }
    public override string ToString() => "#" + ActorNumber + " " + NickName;
}

public sealed class Room {
    public string Name { get; }
    public Room(string name) { Name = name; }
}
}

namespace Photon.Pun {
public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered }

public struct PhotonMessageInfo {
    public Player Sender { get; }
    public PhotonView photonView { get; }
    public int SentServerTimestamp { get; }
    public PhotonMessageInfo(Player player, int timeStamp, PhotonView view) { Sender = player; SentServerTimestamp = timeStamp; photonView = view; }
}

public sealed class PhotonStream {
    readonly Queue<object> data = new Queue<object>();
    public bool IsWriting { get; }
    public bool IsReading => !IsWriting;
    public PhotonStream(bool write, object[] incomingData) { IsWriting = write; foreach (object o in incomingData ?? new object[0]) data.Enqueue(o); }
    public void SendNext(object obj) => data.Enqueue(obj);
    public object ReceiveNext() => data.Dequeue();
    public object[] ToArray() => data.ToArray();
}

public interface IPunObservable {
    void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info);
}

public class PhotonView : MonoBehaviour {
    public int ViewID { get; set; }
    public List<Component> ObservedComponents = new List<Component>();
    /// <summary>What the last serialization pass wrote for this view's observed components.</summary>
    public object[] LastWritten;

    /// <summary>In a room the network writes each observed component out after the frame's updates.</summary>
    void LateUpdate() {
        if (!PhotonNetwork.InRoom || ViewID <= 0 || ObservedComponents.Count == 0) return;
        PhotonStream stream = new PhotonStream(true, null);
        foreach (IPunObservable observed in ObservedComponents.OfType<IPunObservable>()) observed.OnPhotonSerializeView(stream, new PhotonMessageInfo(PhotonNetwork.LocalPlayer, Environment.TickCount, this));
        LastWritten = stream.ToArray();
    }
    public object[] InstantiationData;
    public bool IsMine => true;
    public Player Owner => PhotonNetwork.LocalPlayer;

    /// <summary>In a room every network object gets its view id when it comes alive.</summary>
    void Awake() { if (ViewID == 0) ViewID = PhotonNetwork.AllocateViewID(); }

    /// <summary>Prints the call; to All it also runs here, as the network echoes it to the sender.</summary>
    public void RPC(string methodName, RpcTarget target, params object[] parameters) {
        parameters = parameters ?? new object[0];
        PhotonNetwork.Record("RPC " + methodName + " -> " + target + " view " + ViewID + " (" + string.Join(", ", parameters.Select(p => p is float f ? f.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) : p?.ToString() ?? "null")) + ")");
        if (target == RpcTarget.All || target == RpcTarget.AllBuffered || (target == RpcTarget.MasterClient && PhotonNetwork.IsMasterClient)) RunLocally(methodName, parameters);
    }

    internal void RunLocally(string methodName, object[] parameters) {
        PhotonMessageInfo info = new PhotonMessageInfo(PhotonNetwork.LocalPlayer, Environment.TickCount, this);
        foreach (MonoBehaviour component in GetComponents<MonoBehaviour>()) {
            foreach (MethodInfo method in component.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Where(m => m.Name == methodName)) {
                ParameterInfo[] p = method.GetParameters();
                if (p.Length == parameters.Length) { method.Invoke(component, parameters); return; }
                if (p.Length == parameters.Length + 1 && p[p.Length - 1].ParameterType == typeof(PhotonMessageInfo)) { method.Invoke(component, parameters.Concat(new object[] { info }).ToArray()); return; }
            }
        }
        throw new MissingMethodException("No RPC method " + methodName + " on " + name);
    }
}

/// <summary>The network state: solo unless a room was created; this machine is always the master.</summary>
public static class PhotonNetwork {
    static int nextViewId = 1, nextActor = 2;
    public static bool InRoom { get; private set; }
    public static Room CurrentRoom { get; private set; }
    public static Player LocalPlayer { get; private set; } = new Player(1, "Host");
    public static Player[] PlayerList { get; private set; } = new Player[0];
    public static bool IsMasterClient => true;
    /// <summary>Each RPC sent, as printed.</summary>
    public static event Action<string> RpcSent;

    internal static void Record(string line) { Console.WriteLine(line); RpcSent?.Invoke(line); }

    public static void Solo() { InRoom = false; CurrentRoom = null; PlayerList = new Player[0]; nextViewId = 1; nextActor = 2; }
    public static void CreateRoom(string name, int guests) {
        Solo();
        InRoom = true; CurrentRoom = new Room(name); PlayerList = new[] { LocalPlayer };
        for (int i = 0; i < guests; i++) AddGuest();
    }
    public static Player AddGuest() { Player guest = new Player(nextActor, "Guest" + (nextActor++ - 1)); PlayerList = PlayerList.Concat(new[] { guest }).ToArray(); return guest; }
    public static void RemoveGuest(Player guest) => PlayerList = PlayerList.Where(p => p != guest).ToArray();
    public static int AllocateViewID() => InRoom ? nextViewId++ : 0;

    public static void Destroy(GameObject target) {
        Record("Destroy " + target.name + " view " + (target.GetComponent<PhotonView>()?.ViewID ?? 0));
        UnityEngine.Object.Destroy(target);
    }
}
}
