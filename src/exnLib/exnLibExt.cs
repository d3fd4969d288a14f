/*
 * Helpers around VectorDraw documents of a project. They load a vector file, an image or a PDF
 * page into a document, tell file kinds apart by extension, and read and write extended properties
 * as strings on layers, blocks and documents. Several helpers depend on the same property keys. A
 * sheet's main drawing is the undeleted insert in the active layout whose block has XRefIsMain set
 * to "1". The sheet's drawing GID and the vector test are read from that insert, and measurement
 * layers are found through MSRMNTGID. A per-project temporary folder, named by DBProjXRefsPath and
 * removed with all its files by ClearDBXRefs, holds external reference files.
 */
using System;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using HostServices;
using VectorDraw.Professional.Components;
using VectorDraw.Professional.vdFigures;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Professional.vdPrimaries;

namespace exnLib
{
    public static class exnLibExt
    {
        public static void FreeTable(DataSet ds, DataItem di)
        {
            // The table is found by di.ToString(). The Contains check makes a missing table a
            // no-op, because DataTableCollection.Remove(string) throws ArgumentException for a
            // name it does not hold.
            if (ds.Tables.Contains(di.ToString())) ds.Tables.Remove(di.ToString());
        }

        /// <summary>
        /// the project's temporary folder of drawings exported from the database as external references
        /// </summary>
        public static string DBProjXRefsPath(string projGID)
        {
            // For projGID "abc" this gives <temp>/garneVo/abc/XRefs. Nothing is created here.
            return Path.Combine(Path.GetTempPath(), "garneVo", projGID, "XRefs");
        }

        public static void ClearDBXRefs(string projGID)
        {
            string path = DBProjXRefsPath(projGID);
            // The recursive delete also removes every file inside. The Exists check avoids the
            // DirectoryNotFoundException that Directory.Delete throws for a missing folder.
            if (Directory.Exists(path)) Directory.Delete(path, true);
        }

        /// <summary>
        /// loads a vector file, an image or a page of a PDF into doc (a new document when null)
        /// </summary>
        public static vdDocument LoadDocument(vdDocument doc, string path, int pageNo, int dpi)
        {
            // When a document is given it is filled in place, so its existing figures stay and the
            // loaded image is added next to them.
            doc = doc ?? new vdDocumentComponent().Document;
            // The order of the tests matters: images first, then PDF, then .vdcl. For a PDF,
            // pageNo must lie from 1 to the file's page count. Any other file that exists (DWG,
            // DXF and so on) returns doc unchanged. Only a missing file of such another kind
            // throws FileNotFoundException here; a missing image or PDF fails when it is read.
            if (path.FileIsImage())
                AddImage(doc, File.ReadAllBytes(path));
            else if (path.FileIsPDF())
            {
                // the page's content is not rendered: it gives a blank page of its size
                if (pageNo < 1 || pageNo > PagesInPDF(path)) throw new ArgumentOutOfRangeException("pageNo");
                // The page is 8.27 by 11.69 inches times dpi. For dpi 100 that is about 827 by
                // 1169 pixels, the int cast dropping any fraction.
                using (Bitmap b = new Bitmap((int)(8.27 * dpi), (int)(11.69 * dpi)))
                using (Graphics g = Graphics.FromImage(b))
                {
                    g.Clear(Color.White);
                    // ToArray copies the whole stream whatever its position, so the stream need
                    // not be rewound after Save.
                    MemoryStream ms = new MemoryStream();
                    b.Save(ms, ImageFormat.Png);
                    AddImage(doc, ms.ToArray());
                }
            }
            else if (Path.GetExtension(path).Equals(".vdcl", StringComparison.OrdinalIgnoreCase))
                doc.Open(File.ReadAllBytes(path));
            else if (!File.Exists(path))
                throw new FileNotFoundException(path);
            return doc;
        }

        private static void AddImage(vdDocument doc, byte[] bytes)
        {
            // The image goes on the document's active layer and into the active layout, so it is
            // what MainDrawing-free sheets and ReplaceImage later find.
            vdImage img = new vdImage() { Document = doc, Layer = doc.ActiveLayer };
            img.ImageDefinition.Image = new vdImageData() { Bytes = bytes };
            doc.ActiveLayOut.Entities.Add(img);
        }

        public static vdDocument LoadDocumentIfc(string path)
        {
            // Only the file's existence is checked; the returned document comes from a new
            // component.
            if (!File.Exists(path)) throw new FileNotFoundException(path);
            return new vdDocumentComponent().Document;
        }

        /// <summary>
        /// counts the page objects of a PDF file
        /// </summary>
        public static int PagesInPDF(string path)
        {
            // ISO-8859-1 maps every byte to one character, so binary streams inside the PDF decode
            // without error.
            string text = Encoding.GetEncoding("ISO-8859-1").GetString(File.ReadAllBytes(path));
            // The lookahead rejects "/Pages" tree nodes. For example, "/Type /Pages" followed by
            // two "/Type /Page" objects counts 2.
            return Regex.Matches(text, @"/Type\s*/Page(?![A-Za-z])").Count;
        }

        private static bool HasExtension(string file, params string[] exts)
        {
            // Extensions must be passed lower-case with their dot. A file with no extension gives
            // "" and matches none.
            return exts.Contains(Path.GetExtension(file).ToLowerInvariant());
        }

        public static bool FileIsVector(this string file) { return HasExtension(file, ".dwg", ".dxf", ".dwf", ".dwfx", ".dgn", ".vdcl", ".vdml"); }

        public static bool FileIsImage(this string file) { return HasExtension(file, ".bmp", ".jpg", ".jpeg", ".png", ".gif", ".tif", ".tiff"); }

        public static bool FileIsPDF(this string file) { return HasExtension(file, ".pdf"); }

        /// <summary>
        /// .dwf and .dwfx files also count as vector in FileIsVector.
        /// </summary>
        public static bool FileIsDWF(this string file) { return HasExtension(file, ".dwf", ".dwfx"); }

        public static string SubstituteIllegalChars(this string s)
        {
            // The fixed set is added to the platform's list, so the same characters are replaced
            // where GetInvalidFileNameChars returns only a few. For example, "A/B:C" becomes
            // "A_B_C".
            char[] illegal = Path.GetInvalidFileNameChars().Concat(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }).ToArray();
            return new string(s.Select(c => illegal.Contains(c) ? '_' : c).ToArray());
        }

        public static int ToInt(this object o)
        {
            // Convert.ToInt32 gives 0 for null, throws InvalidCastException for DBNull, and rounds
            // a double half to even (2.5 gives 2).
            return Convert.ToInt32(o);
        }

        public static void SetXProp(this vdPrimary obj, string name, object value)
        {
            // An existing value is overwritten. Null is stored as "", and other values as their
            // ToString text, for example an int OsnapMode as its decimal digits.
            obj.XProperties[name] = value == null ? "" : value.ToString();
        }

        public static string GetXPropStr(this vdPrimary obj, string name)
        {
            string v;
            // A missing key also gives "", so callers cannot tell it apart from a stored null or
            // empty value.
            return obj.XProperties.TryGetValue(name, out v) ? v : "";
        }

        /// <summary>
        /// the measurement a layer holds, "" for other layers
        /// </summary>
        public static string MeasurementGID(this vdLayer lr)
        {
            return lr.GetXPropStr("MSRMNTGID");
        }

        public static bool IsMeasurementLayer(this vdLayer lr)
        {
            return lr.MeasurementGID() != "";
        }

        public static void SetFrozen(this vdLayer lr, bool frozen) { lr.Frozen = frozen; }

        public static bool IsFrozen(this vdLayer lr) { return lr.Frozen; }

        /// <summary>
        /// the insert of the sheet's main drawing
        /// </summary>
        public static vdInsert MainDrawing(this vdDocument doc)
        {
            // Only figures of the active layout are searched, not figures nested in blocks. The
            // first match wins, and null means the sheet has no main drawing.
            return doc.ActiveLayOut.Entities.OfType<vdInsert>().FirstOrDefault(i => !i.Deleted && i.Block.GetXPropStr("XRefIsMain") == "1");
        }

        public static IDrawingProperties DrawingPropsOfSheet(this vdDocument doc, IProjectDomainExt proj)
        {
            vdInsert ins = doc.MainDrawing();
            // Null when the sheet has no main drawing. Otherwise the block's SheetDrawingGID is
            // handed to proj unchanged, which may be "" when the key is absent.
            return ins == null ? null : proj.GetDrawingProperties(ins.Block.GetXPropStr("SheetDrawingGID"), false);
        }

        public static vdDimstyle alcDimStyle(this vdDocument doc)
        {
            // Each call makes a new style named "alc"; doc is not read and the style is not added
            // to it.
            return new vdDimstyle() { Name = "alc" };
        }

        public static void StoreOsnapMode(this vdDocument doc)
        {
            doc.SetXProp("OsnapMode", doc.OsnapMode);
        }

        public static vdLayer Layer0(this vdDocument doc)
        {
            // A new layer "0" is added only when FindName returns none.
            return doc.Layers.FindName("0") ?? doc.AddLayer("0");
        }

        /// <summary>
        /// false when the sheet's main drawing is one image
        /// </summary>
        public static bool DrngOfSheetIsVector(this vdDocument doc)
        {
            vdInsert ins = doc.MainDrawing();
            // A missing main drawing gives false. So does a block of exactly one image figure. An
            // empty block (0 figures) or one line gives true.
            return ins != null && !(ins.Block.Entities.Count == 1 && ins.Block.Entities[0] is vdImage);
        }

        public static void IsModified(this vdDocument doc, bool modified)
        {
            doc.Modified = modified;
        }

        /// <summary>
        /// the document's image becomes b, stored in format
        /// </summary>
        public static void ReplaceImage(this vdDocument doc, Bitmap b, ImageFormat format)
        {
            // First throws InvalidOperationException when the active layout has no image figure.
            // Only the first image is replaced; others stay.
            vdImage img = doc.ActiveLayOut.Entities.OfType<vdImage>().First();
            MemoryStream ms = new MemoryStream();
            b.Save(ms, format);
            img.ImageDefinition.Image = new vdImageData() { Bytes = ms.ToArray() };
            doc.Modified = true;
        }
    }
}
