/*
 * Provides the library's UI texts and images without a resource file. Each text property returns a
 * fixed string, each image property goes through GetImage, and Icon assembles a single-image .ico
 * file in a MemoryStream and loads it. GetImage locks the shared dictionary, so concurrent first
 * requests for one name create a single bitmap, and every later request for that name returns that
 * same Bitmap object, which callers share and should not dispose. Icon keeps no cache and builds a
 * new Icon on every read.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace MaxQuantPLib.Properties {
    /// <summary>
    /// Texts and toolbar images of this library. The images are blank 16x16 placeholders made in
    /// code, one cached bitmap per name.
    /// </summary>
    public static class Resources {
        /// <summary>
        /// Keyed by image name; entries are never removed, so each bitmap lives as long as the
        /// class.
        /// </summary>
        private static readonly Dictionary<string, Bitmap> images = new Dictionary<string, Bitmap>();

        private static Bitmap GetImage(string name) {
            lock (images) {
                if (!images.TryGetValue(name, out Bitmap b)) {
                    b = new Bitmap(16, 16);
                    using (Graphics g = Graphics.FromImage(b)) {
                        // The bitmap is cleared to transparent before it is cached.
                        g.Clear(Color.Transparent);
                    }
                    images[name] = b;
                }
                return b;
            }
        }

        public static string AndromedaConfigControl_AndromedaConfigControl_Actions => "Actions";
        public static string AndromedaConfigControl_AndromedaConfigControl_Data_type => "Data type";
        public static string AndromedaConfigControl_AndromedaConfigControl_Table_actions => "Table actions";
        public static string AndromedaConfigControl_CreateActionButtons_Modify_table => "Modify table";
        public static string AndromedaConfigControl_CreateDataTypeButtons_Crosslinks => "Crosslinks";
        public static string AndromedaConfigControl_CreateDataTypeButtons_Modifications => "Modifications";
        public static string AndromedaConfigControl_CreateDataTypeButtons_Proteases => "Proteases";
        public static string AndromedaConfigControl_CreateDataTypeButtons_Sequence_databases => "Sequence databases";
        public static string AndromedaConfigControl_CreateTableActionButtons_Add => "Add";
        public static string AndromedaConfigControl_CreateTableActionButtons_Discard_changes => "Discard changes";
        public static string AndromedaConfigControl_CreateTableActionButtons_Duplicate => "Duplicate";
        public static string AndromedaConfigControl_CreateTableActionButtons_Move_down => "Move down";
        public static string AndromedaConfigControl_CreateTableActionButtons_Move_up => "Move up";
        public static string AndromedaConfigControl_CreateTableActionButtons_Remove => "Remove";
        public static string AndromedaConfigControl_CreateTableActionButtons_Save_changes => "Save changes";

        /// <summary>
        /// Each image property passes its own name as the key, so each property maps to one cached
        /// bitmap.
        /// </summary>
        public static Bitmap dataTypeDownButton_Image => GetImage("dataTypeDownButton_Image");
        public static Bitmap firstButton => GetImage("firstButton");
        public static Bitmap fullRangesButton => GetImage("fullRangesButton");
        public static Bitmap goButton => GetImage("goButton");
        public static Bitmap lastButton => GetImage("lastButton");
        public static Bitmap logButton => GetImage("logButton");
        public static Bitmap moveLeftButton => GetImage("moveLeftButton");
        public static Bitmap moveRightButton => GetImage("moveRightButton");
        public static Bitmap nextButton => GetImage("nextButton");
        public static Bitmap pdf_icon => GetImage("pdf_icon");
        public static Bitmap previousButton => GetImage("previousButton");
        public static Bitmap propertiesButton => GetImage("propertiesButton");
        public static Bitmap zoomInButton => GetImage("zoomInButton");
        public static Bitmap zoomOutButton => GetImage("zoomOutButton");
        /// <summary>
        /// A blank (fully transparent) 16x16 icon, read from a 32-bit .ico image built in memory.
        /// </summary>
        public static Icon Icon {
            get {
                const int size = 16;
                MemoryStream ms = new MemoryStream();
                BinaryWriter w = new BinaryWriter(ms);
                // The image data is 40 header bytes + 16 * 16 * 4 pixel bytes + 16 * 4 mask bytes
                // = 1128; each 16-bit mask row is padded to 4 bytes.
                int imageBytes = 40 + size * size * 4 + size * 4;
                w.Write((short) 0); // reserved
                w.Write((short) 1); // type: icon
                w.Write((short) 1); // one image
                // These are the width and height of the directory entry, one byte each; 16 fits.
                w.Write((byte) size);
                w.Write((byte) size);
                w.Write((byte) 0); // no palette
                w.Write((byte) 0);
                w.Write((short) 1); // planes
                w.Write((short) 32); // bits per pixel
                w.Write(imageBytes);
                // The 6-byte icon directory plus one 16-byte entry puts the bitmap header at
                // offset 22.
                w.Write(6 + 16); // offset of the image data
                w.Write(40); // BITMAPINFOHEADER
                w.Write(size);
                w.Write(size * 2); // colour rows plus mask rows
                w.Write((short) 1);
                w.Write((short) 32);
                w.Write(0); // no compression
                // This image size field is imageBytes without the 40 header bytes, i.e. 1088.
                w.Write(size * size * 4 + size * 4);
                // These four zero fields are the two resolution values and the two colour counts
                // of BITMAPINFOHEADER.
                w.Write(0);
                w.Write(0);
                w.Write(0);
                w.Write(0);
                w.Write(new byte[size * size * 4]); // transparent pixels
                w.Write(new byte[size * 4]); // AND mask rows, 32-bit aligned
                w.Flush();
                // Rewinds the stream so the Icon constructor reads from the first byte.
                ms.Position = 0;
                return new Icon(ms);
            }
        }
    }
}
