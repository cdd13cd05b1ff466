/*
 * Tests of the crease bindings built on the scene and explorer stubs: each one creates nodes and
 * crease sets in MaxScene, lists them through a SceneCreaseTraversal inside an Explorer, and
 * checks the tree, the property columns, grid edits, undo, icons, commands and node predicates.
 * Values are read through the shared property registry by column name, so names such as
 * "CreaseValue" or "Type" are what the tests rely on. MaxScene is static, so parallel runs are
 * turned off for the assembly and every test resets the scene first.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using ExplorerFramework;
using MaxCreaseBindings;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MaxCrease.Tests
{
    // Each test starts from a new scene: a vertex set on Box001 and an edge set on Box001 and Sphere001,
    // listed by an explorer that shows the objects of each set.
    public unsafe class CreaseBindingTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so this runs before every test. Reset must
        /// come first so that the sets get indexes 0 and 1 in creation order. DisplayObjects is set
        /// before the Explorer is built because the Explorer constructor already walks the tree
        /// once.
        /// </summary>
        public CreaseBindingTests()
        {
            MaxScene.Reset();
            mpBox = MaxScene.CreateNode("Box001");
            mpSphere = MaxScene.CreateNode("Sphere001");
            MaxScene.CreateCreaseSet("Corners", "Box001", false, 8, 1.0F, new INode*[] { mpBox });
            MaxScene.CreateCreaseSet("Rims", "Scene", true, 24, 0.5F, new INode*[] { mpBox, mpSphere });
            mTraversal = new SceneCreaseTraversal();
            mTraversal.SceneTraversalPolicy.DisplayObjects = true;
            mExplorer = new Explorer(mTraversal);
        }

        [Fact]
        public void TreeListsTheCreaseSetsUnderThePolicy()
        {
            TraversalNode root = mTraversal.RootNode;
            Assert.Equal("Crease Sets", Name(root));
            Assert.Equal(new[] { "Corners", "Rims" }, root.Children.Select(Name));
            TraversalNode objects = Assert.Single(root.Children[1].Children);
            Assert.Equal("Objects", Name(objects));
            Assert.Equal(new[] { "Box001", "Sphere001" }, objects.Children.Select(Name));

            // Policy changes reach the tree only through Refresh, which calls UpdateChildList down
            // from the root. The Traversal caches RootNode, so `root` stays the same object and
            // can be read again.
            mTraversal.SceneTraversalPolicy.DisplayObjects = false;
            mTraversal.SceneTraversalPolicy.TraversalDisplayVertexCreases = false;
            mExplorer.Refresh();
            // With objects and vertex sets hidden, only the edge set Rims is left, and it has no
            // children.
            Assert.Empty(Assert.Single(root.Children).Children);
            Assert.Equal("Rims", Name(root.Children[0]));
            mTraversal.SceneTraversalPolicy.TraversalDisplayVertexCreases = true;
            mTraversal.SceneTraversalPolicy.TraversalDisplayEdgeCreases = false;
            mExplorer.Refresh();
            Assert.Equal("Corners", Name(Assert.Single(root.Children)));
        }

        [Fact]
        public void ListenerRefreshesTheExplorerUntilDetached()
        {
            // Children[0] is the Objects group under Rims.
            TraversalNode objects = Crease(1).Children[0];
            mExplorer.SelectNodes(new[] { objects });
            using (SceneCreaseNotificationListener listener = new SceneCreaseNotificationListener(mExplorer))
            {
                // CreateCreaseSet notifies the scene, so the listener must refresh the tree
                // without a manual Refresh.
                MaxScene.CreateCreaseSet("Loops", "Sphere001", true, 4, 0.25F, new INode*[] { mpSphere });
                Assert.Equal(new[] { "Corners", "Rims", "Loops" }, mTraversal.RootNode.Children.Select(Name));
                // Refresh rebuilds the nodes and keeps selected only those that Equals matches to
                // an old selected node. The test therefore expects a new Objects node, equal to
                // the old one, at the same place.
                TraversalNode selected = Assert.Single(mExplorer.GetSelectedNodes(false, false, false));
                Assert.NotSame(objects, selected);
                Assert.Same(Crease(1).Children[0], selected);

                // After Detach the new set must not reach the explorer, so three sets stay listed
                // although the scene now has four.
                listener.Detach();
                MaxScene.CreateCreaseSet("Ring", "Box001", true, 4, 0.25F, new INode*[] { mpBox });
                Assert.Equal(3, mTraversal.RootNode.Children.Count);
            }
        }

        [Fact]
        public void ColumnsReadTheSetOfACreaseNodeOnly()
        {
            // Gray and true come from the defaults of the set's data. The order of the list is the
            // registry's column order.
            Assert.Equal(new object[] { "Rims", "Scene", 24u, Color.Gray, "Edge", 0.5F, true }, sRegistry.Properties.Select(p => p.GetValue(Crease(1))));
            Assert.Equal("Vertex", Value(Crease(0), "Type"));
            TraversalNode objects = Crease(1).Children[0];
            // Skip(1) leaves out Name, the one column that also reads non-set nodes, as
            // Name(objects) gives "Objects".
            Assert.All(sRegistry.Properties.Skip(1), p => Assert.Null(p.GetValue(objects)));
        }

        [Fact]
        public void GridEditsAreBoundedReadOnlyOrUndoable()
        {
            // The expected 1.0F shows that the 1.5 edit is clamped to the maximum bound by
            // Explorer.SetValue. The Count and Type edits must leave 24u and "Edge", while the
            // container and display edits go through.
            TraversalNode rims = Crease(1);
            mExplorer.SetValue(rims, Property("CreaseValue"), 1.5F);
            mExplorer.SetValue(rims, Property("ContainerName"), "Box001");
            mExplorer.SetValue(rims, Property("CreaseSetDisplay"), false);
            mExplorer.SetValue(rims, Property("Count"), 3u);
            mExplorer.SetValue(rims, Property("Type"), "Vertex");
            Assert.Equal(new object[] { "Rims", "Box001", 24u, Color.Gray, "Edge", 1.0F, false }, sRegistry.Properties.Select(p => p.GetValue(rims)));

            // Explorer.SetValue wraps each edit in its own hold, so Undo reverts only this one.
            // Gray comes back only if the Color property put a restore into that hold.
            mExplorer.SetValue(rims, Property("Color"), Color.Red);
            Assert.Equal(Color.Red, Value(rims, "Color"));
            MaxScene.Undo();
            Assert.Equal(Color.Gray, Value(rims, "Color"));
        }

        [Fact]
        public void RenameChangesSceneNodesOnlyAndIsUndone()
        {
            TraversalNode box = Crease(1).Children[0].Children[0];
            // The rename must reach the scene node itself, as read back through mpBox.
            mExplorer.SetValue(box, Property("Name"), "Crate");
            Assert.Equal("Crate", mpBox->GetName());
            MaxScene.Undo();
            Assert.Equal("Box001", Name(box));
            // Renaming a crease set node is expected to leave its name unchanged.
            mExplorer.SetValue(Crease(1), Property("Name"), "Edges");
            Assert.Equal("Rims", Name(Crease(1)));
        }

        [Fact]
        public void RootObjectsAndSceneNodesHaveTheirIcon()
        {
            ThumbnailIconProperty icons = new ThumbnailIconProperty();
            TraversalNode objects = Crease(1).Children[0];
            foreach (TraversalNode node in new[] { mTraversal.RootNode, objects, objects.Children[0] })
            {
                // A null icon here would end the test with an exception rather than a failed
                // assertion.
                Assert.Equal(icons.GetCurrentIconSize(), icons.GetIcon(node).Icon.Size);
            }
        }

        [Fact]
        public void SelectObjectsByCreaseSelectsTheNodesOfTheSet()
        {
            Command command = SelectObjectsByCreaseCommand.Create();
            mExplorer.SelectNodes(new[] { Crease(1).Children[0].Children[0] });
            // Run returns false when IsValid fails, here for a selection of a scene node only. Run
            // sets the command's Explorer first, so the command can read the explorer's selection.
            Assert.False(mExplorer.Run(command));
            mExplorer.SelectNodes(new[] { Crease(1) });
            Assert.True(mExplorer.Run(command));
            // The expected order follows the set's node array.
            Assert.Equal(new[] { (IntPtr)mpBox, (IntPtr)mpSphere }, MaxScene.GetSelectedNodes());
        }

        [Fact]
        public void SelectObjectsInSceneIsOneUndoStep()
        {
            // The scene starts with Sphere001 selected, so that Undo has a different selection to
            // return to.
            MaxScene.SelectNodes(new[] { (IntPtr)mpSphere });
            mExplorer.SelectNodes(new[] { Crease(0), Crease(1).Children[0].Children[0] });
            // Corners, whose only node is Box001, and the Box001 node both point at one object,
            // and the result holds it once.
            Assert.True(mExplorer.Run(SelectObjectsInSceneCommand.Create()));
            Assert.Equal(new[] { (IntPtr)mpBox }, MaxScene.GetSelectedNodes());
            // MaxScene.SelectNodes keeps its restore only while a hold is open, so the command
            // must select inside a hold for this single Undo to bring back Sphere001.
            MaxScene.Undo();
            Assert.Equal(new[] { (IntPtr)mpSphere }, MaxScene.GetSelectedNodes());
        }

        [Fact]
        public void PredicatesTellTheKindOfNode()
        {
            TraversalNode objects = Crease(1).Children[0];
            TraversalNode[] nodes = { Crease(0), Crease(1), objects, objects.Children[0] };
            Assert.Equal(new[] { true, true, false, false }, nodes.Select(IsCreaseBaseNodePredicate.Evaluate));
            Assert.Equal(new[] { true, true, false, false }, nodes.Select(IsCreasePredicate.Evaluate));
            Assert.Equal(new[] { false, true, false, false }, nodes.Select(IsEdgeCreasePredicate.Evaluate));
            Assert.Equal(new[] { true, false, false, false }, nodes.Select(IsVertexCreasePredicate.Evaluate));
            Assert.Equal(new[] { false, false, true, false }, nodes.Select(IsObjectsNodePredicate.Evaluate));
            // Both sets, vertex or edge, must give the same nonzero value, and the other kinds of
            // node must give zero.
            Assert.Equal(new[] { 3133321898u, 3133321898u, 0u, 0u }, nodes.Select(CreaseUtilities.GetWrappedCreaseType));
        }

        /// <summary>
        /// The index follows creation order among the sets that the policy shows, read from the
        /// cached root after the last refresh.
        /// </summary>
        private TraversalNode Crease(int index)
        {
            return mTraversal.RootNode.Children[index];
        }

        /// <summary>
        /// First throws when no column has the name, so a renamed column makes the tests fail with
        /// that exception.
        /// </summary>
        private static PropertyDescriptor Property(string name)
        {
            return sRegistry.Properties.First(p => p.Name == name);
        }

        private static object Value(TraversalNode node, string name)
        {
            return Property(name).GetValue(node);
        }

        private static string Name(TraversalNode node)
        {
            return (string)Value(node, "Name");
        }

        /// <summary>
        /// Fetched once for the class, so all tests share the same descriptors.
        /// </summary>
        private static SceneCreasePropertyRegistry sRegistry = SceneCreasePropertyRegistry.GetInstance();
        /// <summary>
        /// These point into MaxScene memory that the next Reset frees, so they are valid only
        /// within one test.
        /// </summary>
        private INode* mpBox;
        private INode* mpSphere;
        private SceneCreaseTraversal mTraversal;
        private Explorer mExplorer;
    }
}
