// Stand-in for the 3ds Max SDK and its scene, written for these bindings: not Autodesk's code.
// The scene's objects are unmanaged structs that begin with a ReferenceTarget holding a handle to their managed data.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;

public unsafe delegate void NotifyProc(void* param);

public struct ReferenceTarget
{
    internal IntPtr mData;

    internal object GetData()
    {
        return GCHandle.FromIntPtr(mData).Target;
    }
}

public struct INode
{
    private ReferenceTarget mTarget;

    public string GetName()
    {
        return (string)mTarget.GetData();
    }

    public void SetName(string name)
    {
        GCHandle data = GCHandle.FromIntPtr(mTarget.mData);
        data.Target = name;
    }
}

public unsafe struct CreaseSet
{
    private ReferenceTarget mTarget;

    private CreaseSetData Data() { return (CreaseSetData)mTarget.GetData(); }

    public string GetName() { return Data().mName; }

    public string GetContainerName() { return Data().mContainerName; }

    public void SetContainerName(string name) { Data().mContainerName = name; }

    public bool IsEdge() { return Data().mIsEdge; }

    public uint GetCount() { return Data().mCount; }

    public float GetCreaseValue() { return Data().mCreaseValue; }

    public void SetCreaseValue(float value) { Data().mCreaseValue = value; }

    public Color GetColor() { return Data().mColor; }

    public void SetColor(Color color) { Data().mColor = color; }

    public bool GetDisplay() { return Data().mDisplay; }

    public void SetDisplay(bool display) { Data().mDisplay = display; }

    public INode*[] GetNodes() { return Data().mNodes; }
}

internal unsafe class CreaseSetData
{
    internal string mName;
    internal string mContainerName;
    internal bool mIsEdge;
    internal uint mCount;
    internal float mCreaseValue;
    internal Color mColor = Color.Gray;
    internal bool mDisplay = true;
    internal INode*[] mNodes;
}

public static unsafe class MaxScene
{
    private static List<IntPtr> sTargets = new List<IntPtr>();
    private static List<IntPtr> sCreaseSets = new List<IntPtr>();
    private static List<IntPtr> sSelection = new List<IntPtr>();
    private static List<KeyValuePair<NotifyProc, IntPtr>> sNotifications = new List<KeyValuePair<NotifyProc, IntPtr>>();
    private static List<List<Action>> sUndoSteps = new List<List<Action>>();
    private static List<Action> sHold;

    public static INode* CreateNode(string name)
    {
        INode* pNode = (INode*)Create(name);
        Notify();
        return pNode;
    }

    public static CreaseSet* CreateCreaseSet(string name, string containerName, bool isEdge, uint count, float creaseValue, INode*[] nodes)
    {
        CreaseSetData data = new CreaseSetData();
        data.mName = name;
        data.mContainerName = containerName;
        data.mIsEdge = isEdge;
        data.mCount = count;
        data.mCreaseValue = creaseValue;
        data.mNodes = nodes;
        CreaseSet* pCreaseSet = (CreaseSet*)Create(data);
        sCreaseSets.Add((IntPtr)pCreaseSet);
        Notify();
        return pCreaseSet;
    }

    public static CreaseSet*[] GetCreaseSets()
    {
        CreaseSet*[] creaseSets = new CreaseSet*[sCreaseSets.Count];
        for (int i = 0; i < creaseSets.Length; ++i)
        {
            creaseSets[i] = (CreaseSet*)sCreaseSets[i];
        }
        return creaseSets;
    }

    public static void SelectNodes(IEnumerable<IntPtr> nodes)
    {
        List<IntPtr> previous = sSelection;
        PutRestore(delegate { sSelection = previous; });
        sSelection = new List<IntPtr>(nodes);
        Notify();
    }

    public static IntPtr[] GetSelectedNodes()
    {
        return sSelection.ToArray();
    }

    public static void RegisterNotification(NotifyProc proc, void* param)
    {
        sNotifications.Add(new KeyValuePair<NotifyProc, IntPtr>(proc, (IntPtr)param));
    }

    public static void UnRegisterNotification(NotifyProc proc, void* param)
    {
        sNotifications.Remove(new KeyValuePair<NotifyProc, IntPtr>(proc, (IntPtr)param));
    }

    public static void BeginHold()
    {
        sHold = new List<Action>();
    }

    // Keeps a restore in the open undo step; outside one (as while undoing) it is dropped.
    public static void PutRestore(Action restore)
    {
        if (null != sHold)
        {
            sHold.Add(restore);
        }
    }

    public static void AcceptHold()
    {
        sUndoSteps.Add(sHold);
        sHold = null;
    }

    public static void Undo()
    {
        if (0 == sUndoSteps.Count)
        {
            return;
        }
        List<Action> step = sUndoSteps[sUndoSteps.Count - 1];
        sUndoSteps.RemoveAt(sUndoSteps.Count - 1);
        for (int i = step.Count - 1; i >= 0; --i)
        {
            step[i]();
        }
        Notify();
    }

    // A new empty scene; the registered notifications stay.
    public static void Reset()
    {
        foreach (IntPtr target in sTargets)
        {
            GCHandle.FromIntPtr(((ReferenceTarget*)target)->mData).Free();
            Marshal.FreeHGlobal(target);
        }
        sTargets.Clear();
        sCreaseSets.Clear();
        sSelection.Clear();
        sUndoSteps.Clear();
        sHold = null;
    }

    private static ReferenceTarget* Create(object data)
    {
        ReferenceTarget* pTarget = (ReferenceTarget*)Marshal.AllocHGlobal(sizeof(ReferenceTarget));
        pTarget->mData = GCHandle.ToIntPtr(GCHandle.Alloc(data));
        sTargets.Add((IntPtr)pTarget);
        return pTarget;
    }

    private static void Notify()
    {
        foreach (KeyValuePair<NotifyProc, IntPtr> notification in sNotifications.ToArray())
        {
            notification.Key(notification.Value.ToPointer());
        }
    }
}
