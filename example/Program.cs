// Does the host's part for the bindings: a small scene, an explorer kept fresh by the bindings, one edit,
// one command and one scene change.
using System;
using System.ComponentModel;
using System.Linq;
using ExplorerFramework;
using MaxCreaseBindings;

namespace MaxCreaseExample
{
    public static class Program
    {
        public static unsafe void Main()
        {
            INode* pBox = MaxScene.CreateNode("Box001");
            INode* pSphere = MaxScene.CreateNode("Sphere001");
            // Both sets are created before any listener is registered, so the Notify each creation
            // makes reaches no one.
            MaxScene.CreateCreaseSet("Corners", "Box001", false, 8, 1.0F, new INode*[] { pBox });
            MaxScene.CreateCreaseSet("Rims", "Scene", true, 24, 0.5F, new INode*[] { pBox, pSphere });

            SceneCreaseTraversal traversal = new SceneCreaseTraversal();
            traversal.SceneTraversalPolicy.DisplayObjects = true;
            Explorer explorer = new Explorer(traversal);
            using (SceneCreaseNotificationListener listener = new SceneCreaseNotificationListener(explorer))
            {
                Print(traversal.RootNode, 0);

                // The root's second child is taken to be Rims; the edit, the selection and the
                // messages below depend on that order.
                TraversalNode rims = traversal.RootNode.Children[1];
                PropertyDescriptor creaseValue = sRegistry.Properties.First(p => p.Name == CreaseValueProperty.GetName());
                explorer.SetValue(rims, creaseValue, 1.5F);
                // The value is read back through the same descriptor, so the line shows what was
                // stored, not the requested 1.5.
                Console.WriteLine("Rims CreaseValue set to 1.5, bounded to " + creaseValue.GetValue(rims));

                Command command = SelectObjectsByCreaseCommand.Create();
                explorer.SelectNodes(new[] { rims });
                explorer.Run(command);
                // The selection comes back as IntPtr values, and each is cast back to INode* to
                // read its name.
                Console.WriteLine(command.Name + " selects: " + string.Join(", ", MaxScene.GetSelectedNodes().Select(p => ((INode*)p)->GetName())));

                // This set is created while the listener block is still open, so the explorer can
                // be refreshed before the tree is printed again.
                MaxScene.CreateCreaseSet("Loops", "Sphere001", true, 4, 0.25F, new INode*[] { pSphere });
                Console.WriteLine("After a crease set is added to the scene:");
                Print(traversal.RootNode, 0);
            }
        }

        /// <summary>
        /// Prints one line per node, indented two spaces per level (depth 2 gives four spaces),
        /// listing only properties whose value is not null, then recurses into the children.
        /// </summary>
        private static void Print(TraversalNode node, int depth)
        {
            string line = new string(' ', 2 * depth);
            foreach (PropertyDescriptor property in sRegistry.Properties)
            {
                object value = property.GetValue(node);
                if (null != value)
                {
                    line += property.Name + "=" + value + " ";
                }
            }
            Console.WriteLine(line + "icon=" + (null != sIcons.GetIcon(node) ? "yes" : "no"));
            foreach (TraversalNode child in node.Children)
            {
                Print(child, depth + 1);
            }
        }

        private static SceneCreasePropertyRegistry sRegistry = SceneCreasePropertyRegistry.GetInstance();
        private static ThumbnailIconProperty sIcons = new ThumbnailIconProperty();
    }
}
