// Stand-in for 3ds Max's CSharpUtilities assembly, written for these bindings: not Autodesk's code.
using System;
using System.Drawing;
using System.IO;
using System.Resources;

namespace CSharpUtilities
{
    public class MultiIcon
    {
        public MultiIcon(Icon icon)
        {
            mIcon = icon;
        }

        public Icon Icon
        {
            get { return mIcon; }
        }

        private Icon mIcon;
    }

    // Reads icons and images kept as byte[] resources; null when the resource is missing.
    public class ExtendedResourceManager : ResourceManager
    {
        public ExtendedResourceManager(Type resourceSource)
            : base(resourceSource)
        {
        }

        public MultiIcon GetMultiIcon(string key)
        {
            Icon icon = GetIcon(key);
            return null == icon ? null : new MultiIcon(icon);
        }

        public Icon GetIcon(string key)
        {
            byte[] data = GetObject(key) as byte[];
            return null == data ? null : new Icon(new MemoryStream(data));
        }

        public Image GetImage(string key)
        {
            byte[] data = GetObject(key) as byte[];
            return null == data ? null : Image.FromStream(new MemoryStream(data));
        }
    }
}
