// Stand-in for the VectorDraw CAD component. It keeps layers, figures, blocks, extended
// properties and images, writes a document to bytes and to a .vdcl file and reads both back,
// and reloads and binds external references from the .vdcl files it wrote. It draws nothing:
// zoom, redraw and regen do nothing, and it reads no DWG, DXF, PDF or IFC content.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using VectorDraw.Geometry;
using VectorDraw.Professional.vdCollections;
using VectorDraw.Professional.vdFigures;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Professional.vdPrimaries;

namespace VectorDraw.Geometry
{
    [Serializable]
    public class gPoint
    {
        public double x, y, z;

        public gPoint(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }

        public gPoint(gPoint p) : this(p.x, p.y, p.z) { }

        public static gPoint operator -(gPoint a, gPoint b) { return new gPoint(a.x - b.x, a.y - b.y, a.z - b.z); }

        public static gPoint operator +(gPoint a, gPoint b) { return new gPoint(a.x + b.x, a.y + b.y, a.z + b.z); }

        public static bool operator ==(gPoint a, gPoint b) { return ReferenceEquals(a, b) || (!ReferenceEquals(a, null) && a.Equals(b)); }

        public static bool operator !=(gPoint a, gPoint b) { return !(a == b); }

        public override bool Equals(object obj)
        {
            gPoint p = obj as gPoint;
            return !ReferenceEquals(p, null) && p.x == x && p.y == y && p.z == z;
        }

        public override int GetHashCode() { return x.GetHashCode() ^ y.GetHashCode() ^ z.GetHashCode(); }
    }
}

namespace VectorDraw.Professional.ActionUtilities
{
    public class ActionsList : List<object>
    {
        public ActionsList ParentActionsList { get; set; }
    }
}

namespace VectorDraw.Professional.vdPrimaries
{
    /// <summary>Base of every object: extended properties and the deleted mark.</summary>
    [Serializable]
    public abstract class vdPrimary
    {
        public Dictionary<string, string> XProperties = new Dictionary<string, string>();
        public bool Deleted { get; set; }

        public virtual void Delete() { Deleted = true; }
    }

    [Serializable]
    public class vdLayer : vdPrimary
    {
        public string Name { get; set; }
        public bool Frozen { get; set; }
        public bool Lock { get; set; }
        public vdDocument Document { get; set; }
    }

    [Serializable]
    public class vdXRefInfo
    {
        public gPoint BasePoint { get; set; }
    }

    [Serializable]
    public class vdBlock : vdPrimary
    {
        public string Name { get; set; }
        public List<vdFigure> Entities = new List<vdFigure>();
        /// <summary>file of an external reference; null once bound or for a plain block</summary>
        public string ExternalReferencePath { get; set; }
        /// <summary>set once the external reference's file has been read</summary>
        public vdXRefInfo ExternalReference { get; set; }
    }
}

namespace VectorDraw.Professional.vdFigures
{
    [Serializable]
    public abstract class vdFigure : vdPrimary
    {
        public vdLayer Layer { get; set; }
        public vdDocument Document { get; set; }

        /// <summary>moves the figure by offset</summary>
        public abstract void MoveBy(gPoint offset);

        public vdFigure CloneTo(vdDocument doc, vdLayer layer)
        {
            vdFigure f = (vdFigure)MemberwiseClone();
            f.XProperties = new Dictionary<string, string>(XProperties);
            f.Document = doc;
            f.Layer = layer;
            return f;
        }
    }

    [Serializable]
    public class vdLine : vdFigure
    {
        public gPoint StartPoint { get; set; }
        public gPoint EndPoint { get; set; }

        public override void MoveBy(gPoint offset) { StartPoint += offset; EndPoint += offset; }
    }

    [Serializable]
    public class vdInsert : vdFigure
    {
        public vdBlock Block { get; set; }
        public gPoint InsertionPoint { get; set; } = new gPoint(0, 0, 0);
        public double Xscale { get; set; } = 1;
        public double Yscale { get; set; } = 1;
        public double Rotation { get; set; }

        public void Setup(double xscale, double yscale, double rotation) { Xscale = xscale; Yscale = yscale; Rotation = rotation; }

        public override void MoveBy(gPoint offset) { InsertionPoint += offset; }
    }

    /// <summary>image bytes, turned into an Image when read</summary>
    [Serializable]
    public class vdImageData
    {
        public byte[] Bytes;
        [NonSerialized] private Image m_Image;

        public Image Image { get { return m_Image ?? (m_Image = Image.FromStream(new MemoryStream(Bytes))); } }
    }

    [Serializable]
    public class vdImageDef
    {
        public vdImageData Image { get; set; }
    }

    [Serializable]
    public class vdImage : vdFigure
    {
        public vdImageDef ImageDefinition { get; set; } = new vdImageDef();
        public gPoint InsertionPoint { get; set; } = new gPoint(0, 0, 0);

        public override void MoveBy(gPoint offset) { InsertionPoint += offset; }
    }
}

namespace VectorDraw.Professional.vdCollections
{
    [Serializable]
    public class vdLayers : List<vdLayer>
    {
        /// <summary>the layer of that name that is not deleted, or null</summary>
        public vdLayer FindName(string name)
        {
            return this.FirstOrDefault(l => !l.Deleted && string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    [Serializable]
    public class vdEntities : List<vdFigure>
    {
        public void ConvertAttributes() { }
    }
}

namespace VectorDraw.Professional.Components
{
    public class vdDocumentComponent
    {
        public vdDocument Document { get; } = new vdDocument();
    }
}

namespace VectorDraw.Professional.vdObjects
{
    [Serializable]
    public class vdFileProperties
    {
        public enum FilePermissionsEnum { Default, PERMIT_REFERENECE, Denied }

        public FilePermissionsEnum FilePermissions { get; set; }
    }

    [Serializable]
    public class vdDimstyle
    {
        public string Name { get; set; }
    }

    [Serializable]
    public class vdLayout
    {
        public vdEntities Entities = new vdEntities();

        /// <summary>
        /// An empty body here, whereas VectorDraw's ZoomExtents changes the view to show all the
        /// layout's figures.
        /// </summary>
        public void ZoomExtents() { }
    }

    public class vdCommandAction
    {
        private vdDocument m_Doc;

        public vdCommandAction(vdDocument doc) { m_Doc = doc; }

        /// <summary>"B" binds the external reference of that file: its figures stay in the block, which no longer refers to the file</summary>
        public bool CmdXref(string mode, string path, gPoint insertionPoint, double[] scales, double rotation)
        {
            bool done = false;
            foreach (vdBlock b in m_Doc.Blocks.Where(b => mode == "B" && b.ExternalReferencePath == path).ToList())
            {
                if (b.ExternalReference == null && !m_Doc.LoadXRef(b)) continue;
                b.ExternalReferencePath = null;
                b.ExternalReference = null;
                done = true;
            }
            return done;
        }

        public void RegenAll() { }
    }

    [Serializable]
    public class vdDocument : vdPrimary
    {
        public vdLayers Layers = new vdLayers();
        public List<vdBlock> Blocks = new List<vdBlock>();
        public vdLayout ActiveLayOut = new vdLayout();
        public vdFileProperties FileProperties = new vdFileProperties();
        public vdLayer ActiveLayer { get; set; }
        public string SupportPath { get; set; } = "";
        public vdDimstyle ActiveDimStyle { get; set; }
        public int OsnapMode { get; set; }
        /// <summary>true when the document changed since it was read or saved</summary>
        public bool Modified { get; set; }

        public vdDocument()
        {
            ActiveLayer = AddLayer("0");
        }

        public vdLayout Model { get { return ActiveLayOut; } }

        public vdCommandAction CommandAction { get { return new vdCommandAction(this); } }

        public vdLayer AddLayer(string name)
        {
            vdLayer l = new vdLayer() { Name = name, Document = this };
            Layers.Add(l);
            return l;
        }

        public byte[] ToBytes()
        {
            MemoryStream ms = new MemoryStream();
            new BinaryFormatter().Serialize(ms, this);
            return ms.ToArray();
        }

        /// <summary>replaces this document's content with the one written in bytes</summary>
        public void Open(byte[] bytes)
        {
            vdDocument d = (vdDocument)new BinaryFormatter().Deserialize(new MemoryStream(bytes));
            foreach (vdLayer l in d.Layers) l.Document = this;
            foreach (vdFigure f in d.ActiveLayOut.Entities.Concat(d.Blocks.SelectMany(b => b.Entities))) f.Document = this;
            XProperties = d.XProperties;
            Layers = d.Layers;
            Blocks = d.Blocks;
            ActiveLayOut = d.ActiveLayOut;
            FileProperties = d.FileProperties;
            ActiveLayer = d.ActiveLayer;
            SupportPath = d.SupportPath;
            ActiveDimStyle = d.ActiveDimStyle;
            OsnapMode = d.OsnapMode;
            Modified = false;
        }

        public static vdDocument FromBytes(byte[] bytes)
        {
            vdDocument d = new vdDocument();
            d.Open(bytes);
            return d;
        }

        public bool SaveAsEx(string fileName)
        {
            // Always writes this stub's serialized form and returns true, whatever the extension,
            // whereas VectorDraw picks the written format from the file's extension.
            File.WriteAllBytes(fileName, ToBytes());
            Modified = false;
            return true;
        }

        /// <summary>reads the file of an external reference block, looking in SupportPath's folders when the file has moved</summary>
        public bool LoadXRef(vdBlock b)
        {
            string path = b.ExternalReferencePath;
            if (!File.Exists(path))
                path = SupportPath.Split(';').Where(s => s.Trim() != "")
                    .Select(s => Path.Combine(s, Path.GetFileName(path.Replace('\\', '/')))).FirstOrDefault(File.Exists);
            if (path == null) return false;
            b.Entities.Clear();
            // Only a .vdcl file yields figures. Any other existing file, DWG or DXF included,
            // leaves the block empty yet counts as loaded, whereas VectorDraw reads those formats.
            if (Path.GetExtension(path).Equals(".vdcl", StringComparison.OrdinalIgnoreCase))
                b.Entities.AddRange(FromBytes(File.ReadAllBytes(path)).ActiveLayOut.Entities);
            b.ExternalReference = new vdXRefInfo() { BasePoint = new gPoint(0, 0, 0) };
            return true;
        }

        public void ReloadExternalReferences()
        {
            foreach (vdBlock b in Blocks.Where(b => b.ExternalReferencePath != null))
                LoadXRef(b);
        }

        /// <summary>drops deleted layers and the figures on them</summary>
        public void ClearEraseItems()
        {
            ActiveLayOut.Entities.RemoveAll(f => f.Deleted || (f.Layer != null && f.Layer.Deleted));
            Layers.RemoveAll(l => l.Deleted);
        }

        /// <summary>
        /// Does nothing here; VectorDraw's ZoomExtents fits the document's view to its figures.
        /// </summary>
        public void ZoomExtents() { }

        /// <summary>
        /// Does nothing here; VectorDraw's Redraw repaints the document's view.
        /// </summary>
        public void Redraw(bool force) { }

        public void PrepareImages() { }
    }
}
