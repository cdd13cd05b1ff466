/*
 * Provides the shared base pieces for the crease explorer. A policy object holds two display
 * flags, and an abstract node type wraps a native reference target and supplies name and thumbnail
 * hooks. A comparer wrapper gives value equality over a native comparer made for one crease set.
 * The abstract traversal builds its policy through a virtual factory when it is constructed. Its
 * child-list update clears a parent's children, and derived traversals then refill them through
 * the UniquelyAddChild helpers, which keep at most one equal node per parent.
 */
using System.Runtime.InteropServices;
using CSharpUtilities;
using ExplorerFramework;
using MaxExplorerBindings;
using System;
using Command = ExplorerFramework.Command;
using TraversalNode = ExplorerFramework.TraversalNode;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;

namespace MaxCreaseBindings
{
    #region BASE TRAVERSAL POLICY
    /// <summary>
    /// Holds the flags a crease traversal reads to decide whether vertex crease sets and edge
    /// crease sets are listed under the root; both start as true.
    /// </summary>
    public class CreaseTraversalBasePolicy
    {
        public CreaseTraversalBasePolicy()
        {
            mTraversalDisplayVertexCreases = true;
            mTraversalDisplayEdgeCreases = true;
        }

        public bool TraversalDisplayVertexCreases
        {
            // U1 marshals the bool as a single byte for native callers; the same attribute appears
            // on the other bool members below.
            [return: MarshalAs(UnmanagedType.U1)]
            get { return mTraversalDisplayVertexCreases; }
            [param: MarshalAs(UnmanagedType.U1)]
            set { mTraversalDisplayVertexCreases = value; }
        }
        public bool TraversalDisplayEdgeCreases
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return mTraversalDisplayEdgeCreases; }
            [param: MarshalAs(UnmanagedType.U1)]
            set { mTraversalDisplayEdgeCreases = value; }
        }

        private bool mTraversalDisplayVertexCreases;

        private bool mTraversalDisplayEdgeCreases;
    };
    #endregion
    #region BASE TRAVERSAL NODE
    /// <summary>
    /// Abstract base for crease explorer nodes, wrapping a native reference target that may be null
    /// for grouping nodes, with virtual name and thumbnail hooks that derived nodes override.
    /// </summary>
    public abstract class TraversalBaseNode : MaxExplorerBindings.ReferenceTargetTraversalNode
    {
        protected unsafe TraversalBaseNode(string name, ReferenceTarget* target)
            : base(target)
        {
            mCustomizedName = name;
        }

        protected unsafe TraversalBaseNode(ReferenceTarget* target)
            : base(target)
        {
        }

        /// <summary>
        /// Clears and forgets the customized child list before the base drops its references; the
        /// list is read once into a local so the null check and the Clear act on the same object.
        /// </summary>
        public override void DropReferences()
        {
            List<TraversalNode> customizedChildren = mCustomizedChildren;
            if (null != customizedChildren)
            {
                customizedChildren.Clear();
            }
            mCustomizedChildren = null;
            base.DropReferences();
        }

        /// <summary>
        /// Returns the name given at construction, which is null when the target-only constructor
        /// was used.
        /// </summary>
        internal virtual string GetName() { return mCustomizedName; }

        /// <summary>
        /// Discards the name by default, matching IsNameReadonly returning true here; nodes with
        /// writable names override both.
        /// </summary>
        internal virtual void SetName(string name) { }

        [return: MarshalAs(UnmanagedType.U1)]
        internal virtual bool IsNameReadonly()
        {
            return true;
        }

        internal List<TraversalNode> CustomizedChildren 
        { 
            get { return mCustomizedChildren; }
        }

        /// <summary>
        /// Null means the node has no built-in icon.
        /// </summary>
        internal virtual MultiIcon GetBuiltInThumbnail()
        {
            return null;
        }

        private string mCustomizedName;

        private List<TraversalNode> mCustomizedChildren;
    }
    #endregion
    /// <summary>
    /// Gives value equality to a native comparer built for one crease set, so that two nodes made
    /// for the same set compare equal even when they are separate objects.
    /// </summary>
    internal class CreaseNodeComparer
    {
        internal unsafe CreaseNodeComparer(CreaseSet* pCreaseSet)
        {
            mpComparer = new ManagedServices.NativeComparerHandle();
            mpComparer.Reset(MarshalingHelper.CreateComparer(pCreaseSet));
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool Equals(object from)
        {
            bool Result;
            CreaseNodeComparer otherComparer = from as CreaseNodeComparer;
            if (null == otherComparer)
            {
                return false;
            }
            unsafe
            {
                NativeCreaseNodeComparer* pComparer = mpComparer.Get();
                NativeCreaseNodeComparer* pOtherComparer = otherComparer.mpComparer.Get();
                // Different hashes settle inequality without the full native comparison.
                if (MarshalingHelper.HashComparer(pComparer) != MarshalingHelper.HashComparer(pOtherComparer))
                {
                    Result = false;
                }
                else
                {
                    // The native comparison returns 0 when both comparers are equal.
                    Result = 0 == MarshalingHelper.CompareComparers(pComparer, pOtherComparer);
                }
            }
            // Keeps this object reachable until the native calls above have finished.
            GC.KeepAlive(this);
            return Result;
        }

        /// <summary>
        /// Uses the same native hash that Equals checks first, so comparers that are equal always
        /// hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            int HashCodeNativeCreaseNodeComparer;
            unsafe
            {
                HashCodeNativeCreaseNodeComparer = MarshalingHelper.HashComparer(mpComparer.Get());
            }
            GC.KeepAlive(this);
            return HashCodeNativeCreaseNodeComparer;
        }

        private ManagedServices.NativeComparerHandle mpComparer;
    }
    public abstract class BaseCreaseTraversal : Traversal
    {
        public BaseCreaseTraversal()
        {
            // The virtual factory runs before any derived constructor body, so an override must
            // not rely on fields set by that body.
            mPolicy = CreateTraversalPolicy();
        }

        public CreaseTraversalBasePolicy TraversalPolicy { get { return mPolicy; } }

        public override void UpdateChildList(TraversalNode parent)
        {
            if (null == parent)
            {
                return;
            }
            // Every update starts from an empty child list; derived traversals call this first and
            // then add the current children.
            parent.Children.Clear();
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Appends each source item in enumeration order and keeps duplicates, unlike
        /// UniquelyAddChild.
        /// </summary>
        internal static void AppendArray(IList<TraversalNode> destinationArray, IEnumerable<TraversalNode> sourceArray)
        {
            IEnumerator<TraversalNode> enumerator = sourceArray.GetEnumerator();
            try
            {
                while (enumerator.MoveNext())
                {
                    destinationArray.Add(enumerator.Current);
                }
            }
            finally
            {
                if (null != enumerator)
                {
                    enumerator.Dispose();
                }
            }
        }

        internal virtual CreaseTraversalBasePolicy CreateTraversalPolicy()
        {
            return new CreaseTraversalBasePolicy();
        }

        internal static TraversalNode UniquelyAddChild(TraversalNode parent, TraversalNode child)
        {
            if (null == child || null == parent)
            {
                return null;
            }
            // ParentNode is set on the given child even when an equal child already exists and
            // that child is returned instead.
            child.ParentNode = parent;
            return UniquelyAddChild(parent.Children, child);
        }

        internal static TraversalNode UniquelyAddChild(IList<TraversalNode> children, TraversalNode child)
        {
            if (null == children || null == child)
            {
                return null;
            }
            // IndexOf matches by Equals; if the list already holds an objects node for the same
            // crease set, that existing node is returned and the new one is not added.
            int Index = children.IndexOf(child);
            if (-1 == Index)
            {
                Index = children.Count;
                children.Add(child);
            }
            return children[Index];
        }

        internal CreaseTraversalBasePolicy mPolicy;
    }

}
