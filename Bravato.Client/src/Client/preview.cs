/*
 * Writes a JSON list of every control in a tree with its name, type, visibility, sizes and text,
 * so the layout can be inspected.
 */
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;

namespace Bravato.Client{public static class VisualPreview{
 /// <summary>
 /// Text boxes report empty text. A picture box reports its image size and the pixel at (8,8),
 /// which casts the image to Bitmap.
 /// </summary>
 public static void Audit(Control root,string file){if(file=="")return;J.Atomic(file,J.Write(Controls(root).Select(c=>new Dictionary<string,object>{{"name",c.Name},{"type",c.GetType().Name},{"visible",c.Visible},{"bounds",c.Bounds.ToString()},{"client",c.ClientSize.ToString()},{"text",c is TextBoxBase?"":c.Text},{"image",c is PictureBox?(((PictureBox)c).Image==null?"null":((PictureBox)c).Image.Size+" "+((System.Drawing.Bitmap)((PictureBox)c).Image).GetPixel(8,8)):""}}).ToArray()),true);}
 /// <summary>
 /// Walks the tree depth-first in pre-order, starting with the root.
 /// </summary>
 static IEnumerable<Control> Controls(Control c){yield return c;foreach(Control x in c.Controls)foreach(Control y in Controls(x))yield return y;}
}}
