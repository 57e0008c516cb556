using System;
using System.Drawing;
using System.Windows.Forms;
using DalraRel.Network;

namespace AppSupport
{
    internal class ClipboardData
    {
        public string Format;
        public byte[] Payload;
        public ClipboardData(string type, byte[] cpBytes)
        {
            this.Format = type;
            this.Payload = cpBytes;
        }
    }

    internal class ClipboardHelper
    {
        public static ClipboardData ReadClipboard()
        {
            byte[] bytes = null;
            try
            {
                var iData = System.Windows.Forms.Clipboard.GetDataObject();
                if (iData == null)
                    return new ClipboardData(CB_TYPES.UNK, null);
                string[] formats = iData.GetFormats();
                if (formats.Length == 0)
                    return new ClipboardData(CB_TYPES.NDT, null);

                foreach (string format in formats)
                {
                    if (format.ToLower() == CB_TYPES_TXT.PNG
                    || format.ToLower() == CB_TYPES_TXT.PNGMimeType
                    || format.ToLower() == CB_TYPES_TXT.JPEG
                    || format.ToLower() == CB_TYPES_TXT.JPEGMimeType)
                    {
                        using (Image iClipImage = (Image)iData.GetData(DataFormats.Bitmap, true))
                        {
                            using (Bitmap bitmap = new Bitmap(iClipImage))
                            {
                                // retrieves the byte array
                                ImageConverter converter = new ImageConverter();
                                bytes = (byte[])converter.ConvertTo(bitmap, typeof(byte[]));
                            }
                        }
                        return new ClipboardData(CB_TYPES.IMG, bytes);
                    }
                    else if (format == DataFormats.UnicodeText
                            || format == DataFormats.Text
                            || format == DataFormats.Html)
                    {
                        string text = System.Windows.Forms.Clipboard.GetText(System.Windows.Forms.TextDataFormat.UnicodeText);
                        bytes = System.Text.Encoding.UTF8.GetBytes(text);
                        return new ClipboardData(CB_TYPES.TXT, bytes);
                    }
                }
            }
            catch (Exception)
            {
            }
            return new ClipboardData(CB_TYPES.NDT, null);
        }

        public static bool WriteClipboard(string type, byte[] bytes)
        {
            try
            {
                if (type == CB_TYPES.TXT)
                {
                    System.Windows.Forms.Clipboard.SetText(System.Text.Encoding.UTF8.GetString(bytes));
                    return true;
                }
                else if (type == CB_TYPES.IMG)
                {
                    using (var ms = new System.IO.MemoryStream(bytes))
                    {
                        // Convert the byte array back to an Image
                        using (Image image = Image.FromStream(ms))
                        {
                            // Set the Image to the clipboard
                            System.Windows.Forms.Clipboard.SetImage(image);
                        }
                    }
                    return true;
                }
            }
            catch
            {
                return false;
            }
            return true;
        }
    }
}
