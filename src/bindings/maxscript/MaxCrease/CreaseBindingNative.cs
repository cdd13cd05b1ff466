/*
 * Wraps the scene's unmanaged crease sets for an explorer. A TraversalCreaseNode keeps its crease
 * set as a ReferenceTarget pointer, and GetCreaseSet turns any traversal node back into that
 * pointer, or null when the node is not a crease node. Each property reads and writes through that
 * pointer; for other nodes getters give null and setters do nothing, and each setter puts a
 * restore object before writing. The comparer and notification listener live in unmanaged memory:
 * each Create must be paired with its Delete, and the listener holds a GCHandle to its explorer so
 * scene notifications can call Refresh on it.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using ExplorerFramework;
using TraversalNode = ExplorerFramework.TraversalNode;

internal static unsafe class MarshalingHelper
{
    internal static MaxCreaseBindings.NativeCreaseNodeComparer* CreateComparer(CreaseSet* pCreaseSet)
    {
        // AllocHGlobal memory is outside the garbage collector and is not zeroed, so the field is
        // set at once and the block must be released through DeleteComparer.
        MaxCreaseBindings.NativeCreaseNodeComparer* pComparer = (MaxCreaseBindings.NativeCreaseNodeComparer*)Marshal.AllocHGlobal(sizeof(MaxCreaseBindings.NativeCreaseNodeComparer));
        pComparer->mpCreaseSet = pCreaseSet;
        return pComparer;
    }

    internal static int HashComparer(MaxCreaseBindings.NativeCreaseNodeComparer* pComparer)
    {
        // The hash comes from the crease set's address alone, so two comparers over the same
        // crease set hash alike.
        return ((IntPtr)pComparer->mpCreaseSet).GetHashCode();
    }

    internal static int CompareComparers(MaxCreaseBindings.NativeCreaseNodeComparer* pComparer, MaxCreaseBindings.NativeCreaseNodeComparer* pOther)
    {
        // Addresses are compared as longs with CompareTo, which gives 0 for the same crease set
        // and, unlike a subtraction, cannot overflow the int result.
        return ((long)pComparer->mpCreaseSet).CompareTo((long)pOther->mpCreaseSet);
    }

    internal static void DeleteComparer(MaxCreaseBindings.NativeCreaseNodeComparer* pComparer)
    {
        // A null comparer is ignored, so deleting one that was never created is harmless.
        if (null != pComparer)
        {
            Marshal.FreeHGlobal((IntPtr)pComparer);
        }
    }
}
namespace ManagedServices
{
    internal sealed partial class NativeListenerHandle
    {
        unsafe public void Reset(MaxCreaseBindings.NativeSceneCreaseNotificationListener* pointer)
        {
            // The current listener is deleted before the new one is stored; Delete returns early
            // on null, so the first Reset works with no listener held.
            MaxCreaseBindings.NativeSceneCreaseNotificationListener.Delete(mPointer);
            mPointer = pointer;
        }
    }
}
namespace MaxCreaseBindings
{
    public enum SceneCreaseSortStrategy
    {
        SortByCrease
    }
    public abstract class TraversalCreaseBaseNode : TraversalBaseNode
    {
        protected unsafe TraversalCreaseBaseNode(ReferenceTarget* target)
            : base(target)
        {
        }
    }
    public class TraversalCreaseNode : TraversalCreaseBaseNode
    {
        /// <summary>
        /// The crease set is stored as the base node's ReferenceTarget target; GetCreaseSet casts
        /// it back.
        /// </summary>
        public unsafe TraversalCreaseNode(CreaseSet* pCreaseSet)
            : base((ReferenceTarget*)pCreaseSet)
        {
        }

        internal override unsafe string GetName()
        {
            return GetCreaseSet(this)->GetName();
        }

        // The crease set a crease node wraps; null for any other node.
        internal static unsafe CreaseSet* GetCreaseSet(TraversalNode node)
        {
            // as gives null both for nodes of other types and for a null node, so
            // GetCreaseSet(null) returns null.
            TraversalCreaseNode creaseNode = node as TraversalCreaseNode;
            return null == creaseNode ? null : (CreaseSet*)creaseNode.Target;
        }
    }
    /// <summary>
    /// An unmanaged struct, so sizeof can size its AllocHGlobal block; the crease set pointer is
    /// its only identity for hashing and comparing.
    /// </summary>
    internal unsafe struct NativeCreaseNodeComparer
    {
        internal CreaseSet* mpCreaseSet;
    }
    // Registered with the scene's notifications; refreshes its explorer on every change.
    internal unsafe struct NativeSceneCreaseNotificationListener
    {
        internal static NativeSceneCreaseNotificationListener* Create(Explorer explorer)
        {
            // The listener pointer itself is registered as the notification parameter, so
            // OnSceneChanged receives it back and can find the explorer through the stored
            // GCHandle.
            NativeSceneCreaseNotificationListener* pListener = (NativeSceneCreaseNotificationListener*)Marshal.AllocHGlobal(sizeof(NativeSceneCreaseNotificationListener));
            pListener->mExplorer = GCHandle.ToIntPtr(GCHandle.Alloc(explorer));
            MaxScene.RegisterNotification(sNotifyProc, pListener);
            return pListener;
        }

        internal static void Delete(NativeSceneCreaseNotificationListener* pListener)
        {
            if (null == pListener)
            {
                return;
            }
            // Unregistering comes first, so no notification can reach OnSceneChanged after the
            // handle and the memory are freed.
            MaxScene.UnRegisterNotification(sNotifyProc, pListener);
            GCHandle.FromIntPtr(pListener->mExplorer).Free();
            Marshal.FreeHGlobal((IntPtr)pListener);
        }

        private static void OnSceneChanged(void* param)
        {
            NativeSceneCreaseNotificationListener* pListener = (NativeSceneCreaseNotificationListener*)param;
            ((Explorer)GCHandle.FromIntPtr(pListener->mExplorer).Target).Refresh();
        }

        /// <summary>
        /// One static delegate is used for both registering and unregistering, so the unregister
        /// call matches the pair that was added, and the delegate stays alive for as long as the
        /// type.
        /// </summary>
        private static NotifyProc sNotifyProc = new NotifyProc(OnSceneChanged);
        private IntPtr mExplorer;
    }
    public partial class NameProperty
    {
        private NameProperty()
            : base(GetName(), GetName())
        {
        }
    }
    public partial class ContainerNameProperty
    {
        private ContainerNameProperty()
            : base(GetName(), GetName())
        {
        }

        protected override unsafe object DoGetValue(TraversalBaseNode component)
        {
            CreaseSet* pCreaseSet = TraversalCreaseNode.GetCreaseSet(component);
            // Null for other nodes lets callers such as the example's Print skip this property
            // there.
            return null == pCreaseSet ? null : pCreaseSet->GetContainerName();
        }

        protected override unsafe void DoSetValue(TraversalBaseNode component, string value)
        {
            CreaseSet* pCreaseSet = TraversalCreaseNode.GetCreaseSet(component);
            if (null == pCreaseSet)
            {
                return;
            }
            // The restore object is put while the crease set still holds the old value, before the
            // write.
            ExplorerUtilities.PutValueRestoreObject(component, this);
            pCreaseSet->SetContainerName(value);
        }
    }
    public partial class CountProperty
    {
        private CountProperty()
            : base(GetName(), GetName())
        {
        }

        protected override unsafe object DoGetValue(TraversalBaseNode component)
        {
            CreaseSet* pCreaseSet = TraversalCreaseNode.GetCreaseSet(component);
            // The uint is boxed so both branches of the conditional have a common type with null.
            return null == pCreaseSet ? null : (object)pCreaseSet->GetCount();
        }
    }
    public partial class ColorProperty
    {
        /// <summary>
        /// Unlike the other properties here, this one passes settings: Redraw and Undoable.
        /// </summary>
        private ColorProperty()
            : base(GetName(), GetName(), PropertySettings.Redraw | PropertySettings.Undoable)
        {
        }

        protected override unsafe object DoCreaseContainerGetValue(TraversalNode component)
        {
            CreaseSet* pCreaseSet = TraversalCreaseNode.GetCreaseSet(component);
            return null == pCreaseSet ? null : (object)pCreaseSet->GetColor();
        }

        protected override unsafe void DoCreaseContainerSetValue(TraversalNode component, Color value)
        {
            CreaseSet* pCreaseSet = TraversalCreaseNode.GetCreaseSet(component);
            if (null == pCreaseSet)
            {
                return;
            }
            ExplorerUtilities.PutValueRestoreObject(component, this);
            pCreaseSet->SetColor(value);
        }
    }
    public partial class TypeProperty
    {
        private TypeProperty()
            : base(GetName(), GetName())
        {
        }

        protected override unsafe object DoGetValue(TraversalBaseNode component)
        {
            CreaseSet* pCreaseSet = TraversalCreaseNode.GetCreaseSet(component);
            if (null == pCreaseSet)
            {
                return null;
            }
            // The resource key follows IsEdge: the example's Rims, created with isEdge true, gets
            // TypePropertyEdge, and Corners gets TypePropertyVertex.
            return MaxCreaseBindingsResources.GetString(pCreaseSet->IsEdge() ? "TypePropertyEdge" : "TypePropertyVertex");
        }
    }
    public partial class CreaseValueProperty
    {
        private CreaseValueProperty()
            : base(GetName(), GetName())
        {
        }

        protected override unsafe object DoGetValue(TraversalBaseNode component)
        {
            CreaseSet* pCreaseSet = TraversalCreaseNode.GetCreaseSet(component);
            return null == pCreaseSet ? null : (object)pCreaseSet->GetCreaseValue();
        }

        protected override unsafe void DoSetValue(TraversalBaseNode component, float value)
        {
            CreaseSet* pCreaseSet = TraversalCreaseNode.GetCreaseSet(component);
            if (null == pCreaseSet)
            {
                return;
            }
            // The value is written as given; this method does no bounding, so 1.5 is stored as
            // 1.5.
            ExplorerUtilities.PutValueRestoreObject(component, this);
            pCreaseSet->SetCreaseValue(value);
        }
    }
    public partial class CreaseSetDisplayProperty
    {
        private CreaseSetDisplayProperty()
            : base(GetName(), GetName())
        {
        }

        protected override unsafe object DoGetValue(TraversalBaseNode component)
        {
            CreaseSet* pCreaseSet = TraversalCreaseNode.GetCreaseSet(component);
            return null == pCreaseSet ? null : (object)pCreaseSet->GetDisplay();
        }

        protected override unsafe void DoSetValue(TraversalBaseNode component, bool value)
        {
            CreaseSet* pCreaseSet = TraversalCreaseNode.GetCreaseSet(component);
            if (null == pCreaseSet)
            {
                return;
            }
            ExplorerUtilities.PutValueRestoreObject(component, this);
            pCreaseSet->SetDisplay(value);
        }
    }
}
