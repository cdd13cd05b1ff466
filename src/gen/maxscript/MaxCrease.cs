/*
 * Binds the crease explorer to the scene through several cooperating parts. A handle owns one
 * native comparer pointer, and named property descriptors are gathered in a singleton registry.
 * Node classes model a tree whose shape SceneCreaseTraversal builds on demand. The root lists
 * crease sets, filtered by the policy's edge and vertex flags. Each crease set can hold one
 * objects group, and that group lists the scene nodes of its set. Predicates and commands act on
 * the explorer's current selection, and a listener wrapper and a thumbnail reader complete the
 * bindings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using CSharpUtilities;
using ExplorerFramework;
using MaxExplorerBindings;
using Command = ExplorerFramework.Command;
using TraversalNode = ExplorerFramework.TraversalNode;

namespace ManagedServices
{
    /// <summary>
    /// Owns at most one native comparer pointer and frees it through
    /// MarshalingHelper.DeleteComparer on Reset or Dispose.
    /// </summary>
    internal sealed class NativeComparerHandle : IDisposable
    {
        [HandleProcessCorruptedStateExceptions]
        protected void Dispose([MarshalAs (UnmanagedType.U1)] bool disposing)
        {
            ReleasePointer();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        unsafe public NativeComparerHandle ()
        {
            mPointer = null;
        }

        private void ReleaseOnFinalize()
        {
            ReleasePointer();
        }

        /// <summary>
        /// Clears the field after deleting so the handle no longer refers to the freed comparer.
        /// </summary>
        unsafe private void ReleasePointer()
        {
            MarshalingHelper.DeleteComparer(mPointer);
            mPointer = null;
            GC.SuppressFinalize(this);
        }

        unsafe public MaxCreaseBindings.NativeCreaseNodeComparer* Get() { return mPointer; }

        /// <summary>
        /// Deletes whatever pointer the handle already holds before taking the new one, so one
        /// comparer pointer must not be given to two handles.
        /// </summary>
        unsafe public void Reset(MaxCreaseBindings.NativeCreaseNodeComparer* pointer)
        {
            MarshalingHelper.DeleteComparer(mPointer);
            mPointer = pointer;
        }

        private unsafe MaxCreaseBindings.NativeCreaseNodeComparer*mPointer;
    }
}
namespace MaxCreaseBindings
{
    /// <summary>
    /// Bit values meant to be combined with OR, for example Redraw | Undoable gives 3.
    /// </summary>
    public class PropertySettings
    {
        public static int None = 0;
        public static int Redraw = 1;
        public static int Undoable = 2;
        public static int HoldAccept = 4;
    }
    /// <summary>
    /// Routes the framework's get and set calls to two abstract crease-container hooks; the flags
    /// passed in are only stored.
    /// </summary>
    public abstract class CreaseContainerPropertyDescriptor<TValue> : GenericPropertyDescriptor < TraversalNode, TValue >
    {
        public CreaseContainerPropertyDescriptor(string propertyName, string displayName, int flags)
            : base(propertyName, displayName)
        {
            mFlags = flags;
        }
        protected override object DoGetValue(TraversalNode component)
        {
            return DoCreaseContainerGetValue(component);
        }

        protected override void DoSetValue(TraversalNode component, TValue value)
        {
            DoCreaseContainerSetValue(component, value);
        }

        protected abstract object DoCreaseContainerGetValue(TraversalNode component);

        protected abstract void DoCreaseContainerSetValue(TraversalNode component, TValue value);

        private int mFlags;
    }
    public partial class ColorProperty : CreaseContainerPropertyDescriptor < Color >
    {
        /// <summary>
        /// Factory used by the property registry; GetName returns the key that identifies this
        /// descriptor.
        /// </summary>
        public static PropertyDescriptor Create()
        {
            return new ColorProperty();
        }

        public static string GetName()
        {
            return "Color";
        }
    };
    /// <summary>
    /// Single resource manager for this assembly; each lookup passes through to it, and callers
    /// such as the node Name methods treat a null string as missing.
    /// </summary>
    internal abstract class MaxCreaseBindingsResources
    {
        private static ExtendedResourceManager sResourceManager = new ExtendedResourceManager(typeof(MaxCreaseBindingsResources));

        public static ExtendedResourceManager GetResourceManager()
        {
            return sResourceManager;
        }

        public static string GetString(string key)
        {
            return sResourceManager.GetString(key);
        }

        public static MultiIcon GetMultiIcon(string key)
        {
            return sResourceManager.GetMultiIcon(key);
        }

        public static Icon GetIcon(string key)
        {
            return sResourceManager.GetIcon(key);
        }

        public static Image GetImage(string key)
        {
            return sResourceManager.GetImage(key);
        }
    };
    public partial class ContainerNameProperty : GenericPropertyDescriptor < TraversalBaseNode, string >
    {
        public static PropertyDescriptor Create()
        {
            return new ContainerNameProperty();
        }

        public static string GetName()
        {
            return "ContainerName";
        }
    };
    public partial class CountProperty : GenericPropertyDescriptor < TraversalBaseNode, uint >
    {
        public static PropertyDescriptor Create()
        {
            return new CountProperty();
        }

        public static string GetName()
        {
            return "Count";
        }

        /// <summary>
        /// Always read-only, so the empty DoSetValue below is never expected to change anything.
        /// </summary>
        public override bool IsReadOnly
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return true; }
        }

        protected override void DoSetValue(TraversalBaseNode component, uint value)
        {
        }
    };
    public abstract class CreaseExplorerBaseCommand : Command
    {
        public override Boolean Cancelable
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return false; }
        }

        public override void Cancel() { }

        /// <summary>
        /// Null when there is not exactly one selected node, or when that node is not a
        /// TraversalCreaseBaseNode.
        /// </summary>
        internal TraversalCreaseBaseNode GetSingleSelectedCreaseNode()
        {
            return GetSingleSelectedNode() as TraversalCreaseBaseNode;
        }

        internal TraversalNode GetSingleSelectedNode()
        {
            if (null == Explorer)
            {
                return null;
            }
            // Exactly one selection is required; with zero or two selected nodes the method
            // returns null.
            if (1 == Explorer.GetSelectedNodeCount(false, false, false))
            {
                TraversalNode NodeResult = Explorer.GetSelectedNodes(false, false, false)[0];
                GC.KeepAlive(this);
                return NodeResult;
            }
            GC.KeepAlive(this);
            return null;
        }
    }
    public partial class CreaseSetDisplayProperty : GenericPropertyDescriptor < TraversalBaseNode, Boolean >
    {
        public static PropertyDescriptor Create()
        {
            return new CreaseSetDisplayProperty();
        }

        public static string GetName()
        {
            return "CreaseSetDisplay";
        }
    };
    public partial class CreaseValueProperty : GenericPropertyDescriptor < TraversalBaseNode, Single >, IBounded
    {
        public static PropertyDescriptor Create()
        {
            return new CreaseValueProperty();
        }

        public static string GetName()
        {
            return "CreaseValue";
        }

        /// <summary>
        /// Crease values are bounded to the range 0 to 1, returned boxed as float.
        /// </summary>
        public virtual object GetMaximumBound(TraversalNode traversalNode)
        {
            return 1.0F;
        }

        public virtual object GetMinimumBound(TraversalNode traversalNode)
        {
            return 0.0F;
        }
    };
    public class IsCreaseBaseNodePredicate
    {
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool Evaluate(TraversalNode node)
        {
            // Uses a type test, so subclasses of TraversalCreaseBaseNode also match.
            return (node as TraversalCreaseBaseNode) != null;
        }
    }
    public class IsCreasePredicate
    {
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool Evaluate(TraversalNode node)
        {
            return (node as TraversalCreaseNode) != null;
        }
    }
    public class IsEdgeCreasePredicate
    {
        [return: MarshalAs(UnmanagedType.U1)]
        public static unsafe bool Evaluate(TraversalNode node)
        {
            // A node with no crease set is neither edge nor vertex, so this and the vertex
            // predicate are not opposites.
            CreaseSet* pCreaseSet = TraversalCreaseNode.GetCreaseSet(node);
            return null != pCreaseSet && pCreaseSet->IsEdge();
        }
    }
    public class IsObjectsNodePredicate
    {
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool Evaluate(TraversalNode node)
        {
            // Exact type match, so a subclass of TraversalObjectsNode does not count.
            return node.GetType() == typeof(TraversalObjectsNode);
        }
    }
    /// <summary>
    /// Grouping node shown under a crease set node; its identity is the crease set's comparer
    /// rather than a native target, which it does not have.
    /// </summary>
    public class TraversalObjectsNode : TraversalBaseNode
    {
        internal unsafe TraversalObjectsNode(CreaseNodeComparer comparer)
            : base(Name(), null)
        {
            mComparer = comparer;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool Equals(object other)
        {
            TraversalObjectsNode objectsNode = other as TraversalObjectsNode;
            if (null != objectsNode)
            {
                bool result = mComparer.Equals(objectsNode.mComparer);
                GC.KeepAlive(this);
                return result;
            }
            GC.KeepAlive(this);
            return false;
        }

        public override int GetHashCode()
        {
            int hashCode = mComparer.GetHashCode();
            GC.KeepAlive(this);
            return hashCode;
        }

        internal override MultiIcon GetBuiltInThumbnail()
        {
            return sBuiltInIcon;
        }

        private static string Name()
        {
            // Falls back to an empty name when the resource string is missing.
            string resourceString = MaxCreaseBindingsResources.GetString("TraversalObjectsNodeName");
            if (null != resourceString)
            {
                return resourceString;
            }
            return string.Empty;
        }

        private CreaseNodeComparer mComparer;
        private static MultiIcon sBuiltInIcon = MaxCreaseBindingsResources.GetMultiIcon("TraversalObjectsNodeIcon");
    }
    public abstract class CreaseUtilities
    {
        /// <summary>
        /// Returns a fixed nonzero tag only for an exact TraversalCreaseNode and 0 for any other
        /// node or for null.
        /// </summary>
        public static uint GetWrappedCreaseType(TraversalNode node)
        {
            if (null == node)
            {
                return 0;
            }
            return (uint)(node.GetType() == typeof(TraversalCreaseNode) ? -1161645398 : 0);
        }
    }
    public class IsVertexCreasePredicate
    {
        [return: MarshalAs(UnmanagedType.U1)]
        public static unsafe bool Evaluate(TraversalNode node)
        {
            CreaseSet* pCreaseSet = TraversalCreaseNode.GetCreaseSet(node);
            return null != pCreaseSet && !pCreaseSet->IsEdge();
        }
    }
    public partial class NameProperty : GenericPropertyDescriptor < TraversalBaseNode, String >
    {
        public static PropertyDescriptor Create()
        {
            return new NameProperty();
        }

        public static string GetName()
        {
            return "Name";
        }

        protected override object DoGetValue(TraversalBaseNode component)
        {
            string value = component.GetName();
            GC.KeepAlive(this);
            return value;
        }

        protected override void DoSetValue(TraversalBaseNode component, string value)
        {
            // Read-only names are ignored without error.
            if (component.IsNameReadonly())
            {
                GC.KeepAlive(this);
                return;
            }
            // Category nodes change their names without a restore object; every other node records
            // one with this descriptor before the name changes.
            if (null == component as ITraversalCategoryNode)
            {
                ExplorerUtilities.PutValueRestoreObject(component, this);
            }
            component.SetName(value);
            GC.KeepAlive(this);
            return;
        }
    }
}
namespace ManagedServices
{
    internal sealed partial class NativeListenerHandle : IDisposable
    {
        unsafe public NativeListenerHandle ()
        {
            mPointer = null;
        }

        unsafe private void ReleaseListener()
        {
            Reset(null);
            GC.SuppressFinalize(this);
        }

        unsafe private void ReleaseOnFinalize()
        {
            Reset(null);
            GC.SuppressFinalize(this);
        }

        [HandleProcessCorruptedStateExceptions]
        unsafe protected void Dispose([MarshalAs (UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                Reset(null);
                GC.SuppressFinalize(this);
            }
            else
            {
                ReleaseOnFinalize();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        private unsafe MaxCreaseBindings.NativeSceneCreaseNotificationListener*mPointer;
    }
}
namespace MaxCreaseBindings
{
    public class SceneCreaseNotificationListener : IDisposable
    {
        /// <summary>
        /// The native listener is created for the given explorer and owned by the handle from then
        /// on.
        /// </summary>
        public unsafe SceneCreaseNotificationListener(Explorer explorer)
        {
            mListener = new ManagedServices.NativeListenerHandle();
            mListener.Reset(NativeSceneCreaseNotificationListener.Create(explorer));
        }

        private unsafe void ResetListener()
        {
            mListener.Reset(null);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Releases the native listener while the managed wrapper stays usable.
        /// </summary>
        public void Detach()
        {
            ResetListener();
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs (UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                // Disposing the handle resets it to null, which releases the listener.
                mListener.Dispose();
                return;
            }
            ResetListener();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        private readonly ManagedServices.NativeListenerHandle mListener;
    };
    /// <summary>
    /// Singleton built during type initialization, registering seven descriptors in a fixed order.
    /// </summary>
    public class SceneCreasePropertyRegistry : PropertyRegistry
    {
        public static SceneCreasePropertyRegistry GetInstance()
        {
            return sInstance;
        }
        private SceneCreasePropertyRegistry()
        {
            AddProperty(NameProperty.Create());
            AddProperty(ContainerNameProperty.Create());
            AddProperty(CountProperty.Create());
            AddProperty(ColorProperty.Create());
            AddProperty(TypeProperty.Create());
            AddProperty(CreaseValueProperty.Create());
            AddProperty(CreaseSetDisplayProperty.Create());
            GC.KeepAlive(this);
        }
        private static SceneCreasePropertyRegistry sInstance = new SceneCreasePropertyRegistry();
    }
    public partial class TypeProperty : GenericPropertyDescriptor < TraversalBaseNode, String >
    {
        public static PropertyDescriptor Create()
        {
            return new TypeProperty();
        }

        public static string GetName()
        {
            return "Type";
        }

        public override bool IsReadOnly
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return true; }
        }

        protected override void DoSetValue(TraversalBaseNode component, string value)
        {
        }
    }
    public class SceneCreaseTraversalPolicy : CreaseTraversalBasePolicy
    {
        /// <summary>
        /// Defaults to listing both edge and vertex sets, sorting by crease and hiding the objects
        /// group under each set.
        /// </summary>
        public SceneCreaseTraversalPolicy()
            : base()
        {
            TraversalDisplayVertexCreases = true;
            TraversalDisplayEdgeCreases = true;
            mSortStrategy = SceneCreaseSortStrategy.SortByCrease;
            mDisplayObjects = false;
        }

        public SceneCreaseSortStrategy SortStrategy 
        { 
            get { return mSortStrategy; }
            set { mSortStrategy = value; }
        }

        public bool DisplayObjects
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return mDisplayObjects; }
            [param: MarshalAs(UnmanagedType.U1)]
            set { mDisplayObjects = value; }
        }

        private SceneCreaseSortStrategy mSortStrategy;

        private bool mDisplayObjects;
    };
    public class TraversalRootCreaseNode : TraversalBaseNode
    {
        public unsafe TraversalRootCreaseNode()
            : base(Name(), null)
        {
        }

        internal override MultiIcon GetBuiltInThumbnail()
        {
            return sBuiltInIcon;
        }
        private static string Name()
        {
            string resourceString = MaxCreaseBindingsResources.GetString("TraversalRootCreaseNode");
            if (null != resourceString)
            {
                return resourceString;
            }
            return string.Empty;
        }

        private static MultiIcon sBuiltInIcon = MaxCreaseBindingsResources.GetMultiIcon("TraversalRootCreaseNodeIcon");
    };

    /// <summary>
    /// Builds the scene crease tree one level at a time as the explorer asks for a node's children.
    /// </summary>
    public class SceneCreaseTraversal : BaseCreaseTraversal
    {
        public SceneCreaseTraversal()
        {
        }

        public SceneCreaseTraversalPolicy SceneTraversalPolicy 
        { 
            // The cast holds because CreateTraversalPolicy is overridden below to return a
            // SceneCreaseTraversalPolicy.
            get { return (SceneCreaseTraversalPolicy)mPolicy; }
        }

        protected override TraversalNode GetRootNode()
        {
            return new TraversalRootCreaseNode();
        }

        public override void UpdateChildList(TraversalNode parent)
        {
            // The base clears the children, so each branch below rebuilds them from the scene's
            // current state.
            base.UpdateChildList(parent);
            unsafe
            {
                if (parent is TraversalRootCreaseNode)
                {
                    CreaseSet*[] creaseSets = MaxScene.GetCreaseSets();
                    for (int i = 0; i < creaseSets.Length; ++i)
                    {
                        // Picks the flag matching the set's kind; with sets edge A and vertex B
                        // and vertex display off, only A gets a node.
                        if (creaseSets[i]->IsEdge() ? mPolicy.TraversalDisplayEdgeCreases : mPolicy.TraversalDisplayVertexCreases)
                        {
                            UniquelyAddChild(parent, new TraversalCreaseNode(creaseSets[i]));
                        }
                    }
                }
                else if (parent is TraversalCreaseNode && SceneTraversalPolicy.DisplayObjects)
                {
                    UniquelyAddChild(parent, new TraversalObjectsNode(new CreaseNodeComparer(TraversalCreaseNode.GetCreaseSet(parent))));
                }
                else if (parent is TraversalObjectsNode)
                {
                    // The crease set is read from the objects node's parent, which
                    // UniquelyAddChild set when the group was added.
                    INode*[] nodes = TraversalCreaseNode.GetCreaseSet(parent.ParentNode)->GetNodes();
                    for (int i = 0; i < nodes.Length; ++i)
                    {
                        UniquelyAddChild(parent, new TraversalSceneNode(nodes[i]));
                    }
                }
            }
            GC.KeepAlive(this);
        }

        internal override CreaseTraversalBasePolicy CreateTraversalPolicy()
        {
            return new SceneCreaseTraversalPolicy();
        }
    }
    /// <summary>
    /// Wraps a scene node and reads and writes its name directly on the native node, so unlike the
    /// base its name is editable.
    /// </summary>
    public class TraversalSceneNode : TraversalBaseNode
    {
        unsafe public TraversalSceneNode (INode* pNode)
            : base((ReferenceTarget*)pNode)
        {
        }

        internal override unsafe string GetName()
        {
            return ((INode*)Target)->GetName();
        }

        internal override unsafe void SetName(string name)
        {
            ((INode*)Target)->SetName(name);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        internal override bool IsNameReadonly()
        {
            return false;
        }

        internal override MultiIcon GetBuiltInThumbnail()
        {
            return sBuiltInIcon;
        }

        private static MultiIcon sBuiltInIcon = MaxCreaseBindingsResources.GetMultiIcon("TraversalSceneNodeIcon");
    };

    public class SelectObjectsByCreaseCommand : Command
    {
        private SelectObjectsByCreaseCommand()
        {
        }

        public override bool Cancelable
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return false; }
        }

        public override void Cancel() { }

        /// <summary>
        /// True when at least one selected node is exactly a TraversalCreaseNode.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public override Boolean IsValid()
        {
            if (null == Explorer)
            {
                return false;
            }
            TraversalNode[] rgpNodes = Explorer.GetSelectedNodes(false, false, false);
            for (int i = 0; i < rgpNodes.Length; ++i)
            {
                if (rgpNodes[i].GetType() == typeof(TraversalCreaseNode))
                {
                    GC.KeepAlive(this);
                    return true;
                }
            }
            return false;
        }

        public override unsafe void Execute()
        {
            // Gathers the scene nodes of every selected crease set; a node found in two selected
            // sets is added twice.
            List<IntPtr> nodes = new List<IntPtr>();
            TraversalNode[] rgpNodes = Explorer.GetSelectedNodes(false, false, false);
            for (int i = 0; i < rgpNodes.Length; ++i)
            {
                // Selected items that carry no crease set are skipped.
                CreaseSet* pCreaseSet = TraversalCreaseNode.GetCreaseSet(rgpNodes[i]);
                if (null == pCreaseSet)
                {
                    continue;
                }
                INode*[] creaseNodes = pCreaseSet->GetNodes();
                for (int j = 0; j < creaseNodes.Length; ++j)
                {
                    nodes.Add((IntPtr)creaseNodes[j]);
                }
            }
            MaxScene.SelectNodes(nodes);
            GC.KeepAlive(this);
        }

        public static Command Create()
        {
            return new SelectObjectsByCreaseCommand();
        }

        public override string Name { get { return sName; } }
        private static string sName = MaxCreaseBindingsResources.GetString("SelectObjectsByCreaseCommandName");
    };
    public class SelectObjectsInSceneCommand : Command
    {
        private SelectObjectsInSceneCommand()
        {
        }

        public override bool Cancelable
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return false; }
        }

        public override void Cancel() { }

        [return: MarshalAs(UnmanagedType.U1)]
        public override Boolean IsValid()
        {
            if (null == Explorer)
            {
                return false;
            }
            TraversalNode[] rgpNodes = Explorer.GetSelectedNodes(false, false, false);
            for (int i = 0; i < rgpNodes.Length; ++i)
            {
                if (rgpNodes[i].GetType() == typeof(TraversalSceneNode))
                {
                    GC.KeepAlive(this);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Passes the native target of each selected scene node to the scene selection; other
        /// selected items are ignored.
        /// </summary>
        public override unsafe void Execute()
        {
            List<IntPtr> nodes = new List<IntPtr>();
            TraversalNode[] rgpNodes = Explorer.GetSelectedNodes(false, false, false);
            for (int i = 0; i < rgpNodes.Length; ++i)
            {
                TraversalSceneNode sceneNode = rgpNodes[i] as TraversalSceneNode;
                if (null != sceneNode)
                {
                    nodes.Add((IntPtr)sceneNode.Target);
                }
            }
            MaxScene.SelectNodes(nodes);
            GC.KeepAlive(this);
        }

        public static Command Create()
        {
            // Unlike SelectObjectsByCreaseCommand, this command is handed out wrapped in an
            // UndoableCommand.
            return new UndoableCommand(new SelectObjectsInSceneCommand());
        }

        public override string Name { get { return kName; } }

        private static readonly string kName = MaxCreaseBindingsResources.GetString("SelectObjectsInSceneCommandName");
    };
    /// <summary>
    /// Supplies list icons at a fixed 16 by 16 size, each taken from the node's built-in thumbnail.
    /// </summary>
    public class ThumbnailIconProperty : IconPropertyReader
    {
        internal static Size GetIconSize()
        {
            Size iconSize = new Size(16, 16);
            return iconSize;
        }

        public ThumbnailIconProperty()
        { 
        }

        public virtual MultiIcon GetIcon(TraversalNode node)
        {
            // Root, objects and scene nodes return a static icon loaded once per type, and the
            // base node returns null.
            MultiIcon result = (node as TraversalBaseNode).GetBuiltInThumbnail();
            GC.KeepAlive(this);
            return result;
        }

        public Size GetCurrentIconSize()
        {
            Size result = GetIconSize();
            GC.KeepAlive(this);
            return result;
        }
    }
}
