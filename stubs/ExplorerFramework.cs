// Stand-in for 3ds Max's ExplorerFramework and MaxExplorerBindings assemblies, written for these bindings:
// not Autodesk's code. An Explorer holds a tree built through its Traversal, a selection, grid edits and commands.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using CSharpUtilities;

namespace ExplorerFramework
{
    public class TraversalNode
    {
        public TraversalNode ParentNode { get; set; }

        public IList<TraversalNode> Children
        {
            get { return mChildren; }
        }

        private List<TraversalNode> mChildren = new List<TraversalNode>();
    }

    public abstract class Traversal
    {
        public TraversalNode RootNode
        {
            get
            {
                if (null == mRootNode)
                {
                    mRootNode = GetRootNode();
                }
                return mRootNode;
            }
        }

        protected abstract TraversalNode GetRootNode();

        public abstract void UpdateChildList(TraversalNode parent);

        private TraversalNode mRootNode;
    }

    public class Explorer
    {
        public Explorer(Traversal traversal)
        {
            mTraversal = traversal;
            Refresh();
        }

        // Rebuilds the tree from the root; the new nodes equal to nodes selected before stay selected.
        public void Refresh()
        {
            List<TraversalNode> previous = mSelection;
            mSelection = new List<TraversalNode>();
            Update(mTraversal.RootNode, previous);
        }

        public void SelectNodes(IEnumerable<TraversalNode> nodes)
        {
            mSelection = new List<TraversalNode>(nodes);
        }

        public int GetSelectedNodeCount(bool recursive, bool includeHidden, bool includeFrozen)
        {
            return mSelection.Count;
        }

        public TraversalNode[] GetSelectedNodes(bool recursive, bool includeHidden, bool includeFrozen)
        {
            return mSelection.ToArray();
        }

        // An edit in the grid: bounded values are clamped, and the edit is one undo step.
        public void SetValue(TraversalNode node, PropertyDescriptor property, object value)
        {
            IBounded bounded = property as IBounded;
            if (null != bounded)
            {
                IComparable comparable = (IComparable)Convert.ChangeType(value, property.PropertyType);
                if (comparable.CompareTo(bounded.GetMinimumBound(node)) < 0)
                {
                    comparable = (IComparable)bounded.GetMinimumBound(node);
                }
                else if (comparable.CompareTo(bounded.GetMaximumBound(node)) > 0)
                {
                    comparable = (IComparable)bounded.GetMaximumBound(node);
                }
                value = comparable;
            }
            MaxScene.BeginHold();
            property.SetValue(node, value);
            MaxScene.AcceptHold();
        }

        public bool Run(Command command)
        {
            command.Explorer = this;
            if (!command.IsValid())
            {
                return false;
            }
            command.Execute();
            return true;
        }

        private void Update(TraversalNode node, List<TraversalNode> previous)
        {
            if (previous.Contains(node))
            {
                mSelection.Add(node);
            }
            mTraversal.UpdateChildList(node);
            foreach (TraversalNode child in node.Children)
            {
                Update(child, previous);
            }
        }

        private Traversal mTraversal;
        private List<TraversalNode> mSelection = new List<TraversalNode>();
    }

    public abstract class Command
    {
        public Explorer Explorer { get; set; }

        public abstract string Name { get; }

        public virtual bool Cancelable
        {
            get { return false; }
        }

        public virtual void Cancel() { }

        public virtual bool IsValid()
        {
            return true;
        }

        public abstract void Execute();
    }

    public class UndoableCommand : Command
    {
        public UndoableCommand(Command command)
        {
            mCommand = command;
        }

        public override string Name
        {
            get { return mCommand.Name; }
        }

        public override bool IsValid()
        {
            mCommand.Explorer = Explorer;
            return mCommand.IsValid();
        }

        public override void Execute()
        {
            mCommand.Explorer = Explorer;
            MaxScene.BeginHold();
            mCommand.Execute();
            MaxScene.AcceptHold();
        }

        private Command mCommand;
    }

    public abstract class GenericPropertyDescriptor<TComponent, TValue> : PropertyDescriptor
        where TComponent : class
    {
        protected GenericPropertyDescriptor(string name, string displayName)
            : base(name, null)
        {
            mDisplayName = displayName;
        }

        public override string DisplayName
        {
            get { return mDisplayName; }
        }

        public override Type ComponentType
        {
            get { return typeof(TComponent); }
        }

        public override Type PropertyType
        {
            get { return typeof(TValue); }
        }

        public override bool IsReadOnly
        {
            get { return false; }
        }

        public override object GetValue(object component)
        {
            TComponent typedComponent = component as TComponent;
            return null == typedComponent ? null : DoGetValue(typedComponent);
        }

        public override void SetValue(object component, object value)
        {
            TComponent typedComponent = component as TComponent;
            if (!IsReadOnly && null != typedComponent)
            {
                DoSetValue(typedComponent, (TValue)value);
            }
        }

        public override bool CanResetValue(object component)
        {
            return false;
        }

        public override void ResetValue(object component) { }

        public override bool ShouldSerializeValue(object component)
        {
            return false;
        }

        protected abstract object DoGetValue(TComponent component);

        protected abstract void DoSetValue(TComponent component, TValue value);

        private string mDisplayName;
    }

    public abstract class PropertyRegistry
    {
        public IList<PropertyDescriptor> Properties
        {
            get { return mProperties; }
        }

        protected void AddProperty(PropertyDescriptor property)
        {
            mProperties.Add(property);
        }

        private List<PropertyDescriptor> mProperties = new List<PropertyDescriptor>();
    }

    public interface IBounded
    {
        object GetMaximumBound(TraversalNode traversalNode);

        object GetMinimumBound(TraversalNode traversalNode);
    }

    public interface ITraversalCategoryNode
    {
    }

    public interface IconPropertyReader
    {
        MultiIcon GetIcon(TraversalNode node);

        Size GetCurrentIconSize();
    }

    public static class ExplorerUtilities
    {
        // Keeps the property's current value in the open undo step.
        public static void PutValueRestoreObject(TraversalNode node, PropertyDescriptor property)
        {
            object value = property.GetValue(node);
            MaxScene.PutRestore(delegate { property.SetValue(node, value); });
        }
    }
}
namespace MaxExplorerBindings
{
    public unsafe class ReferenceTargetTraversalNode : ExplorerFramework.TraversalNode
    {
        public ReferenceTargetTraversalNode(ReferenceTarget* target)
        {
            mTarget = target;
        }

        public ReferenceTarget* Target
        {
            get { return mTarget; }
        }

        public virtual void DropReferences()
        {
            mTarget = null;
        }

        public override bool Equals(object other)
        {
            ReferenceTargetTraversalNode node = other as ReferenceTargetTraversalNode;
            return null != node && node.GetType() == GetType() && null != mTarget && node.mTarget == mTarget;
        }

        public override int GetHashCode()
        {
            return ((IntPtr)mTarget).GetHashCode();
        }

        private ReferenceTarget* mTarget;
    }
}
