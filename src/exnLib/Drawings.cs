/*
 * Moves drawing documents between VectorDraw objects and the project's database. It stores them as
 * bytes in the DRNGDoc columns of data rows, or writes them straight into alcPMDrawings for the
 * project given at construction. It also attaches files as external reference blocks and copies a
 * layer with its figures between documents. It shifts a layer's figures and sets a document
 * read-only or editable.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using HostServices;
using VectorDraw.Geometry;
using VectorDraw.Professional.vdFigures;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Professional.vdPrimaries;

namespace exnLib
{
    /// <summary>
    /// documents of the project's drawings: their bytes in the database and their external references
    /// </summary>
    public class Drawings : IDrawings
    {
        private readonly Datastore m_Datastore;
        private readonly Guid m_ProjGID;

        public Drawings(Datastore datastore, Guid projGID)
        {
            m_Datastore = datastore;
            m_ProjGID = projGID;
        }

        /// <summary>
        /// inserts the file at path as an external reference named xrefId; null when the file is not there
        /// </summary>
        public vdInsert AddXRef(vdDocument doc, string path, string xrefId, bool replaceExisting)
        {
            // Returns before touching doc when the path is empty or the file is absent.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;

            if (replaceExisting)
            {
                // Inserts of the old block are removed before the block itself, so no insert is
                // left pointing at a removed block.
                doc.ActiveLayOut.Entities.RemoveAll(f => f is vdInsert && ((vdInsert)f).Block.Name == xrefId);
                doc.Blocks.RemoveAll(b => b.Name == xrefId);
            }
            vdBlock block = new vdBlock() { Name = xrefId, ExternalReferencePath = path };
            doc.Blocks.Add(block);
            doc.LoadXRef(block);
            vdInsert ins = new vdInsert() { Block = block, Document = doc, Layer = doc.ActiveLayer };
            doc.ActiveLayOut.Entities.Add(ins);
            return ins;
        }

        public void DocToDataRow(vdDocument doc, DataRow row, string fieldSuffix)
        {
            // The suffix picks the column: "" writes DRNGDoc and "2" writes DRNGDoc2.
            row["DRNGDoc" + fieldSuffix] = doc.ToBytes();
        }

        public vdDocument DocFromDataRow(DataRow row, string fieldSuffix)
        {
            return vdDocument.FromBytes((byte[])row["DRNGDoc" + fieldSuffix]);
        }

        /// <summary>
        /// reads the row's document into doc; a row without one gives the file at its path
        /// </summary>
        public void DocFromDataRow(DataRow row, vdDocument doc, string id, string docColumn, string pathColumn)
        {
            // Stored bytes take priority over the file at pathColumn.
            if (row[docColumn] != DBNull.Value) doc.Open((byte[])row[docColumn]);
            else exnLibExt.LoadDocument(doc, row[pathColumn].ToString(), 1, 200);
        }

        public void DocToDB(Guid id, vdDocument doc, object txn)
        {
            // Because of the project condition, the GID of another project's drawing updates
            // nothing.
            m_Datastore.Execute("update alcPMDrawings set DRNGDoc = @p0 where DRNGGID = @p1 and DRNGProjGID = @p2",
                doc.ToBytes(), id.ToString(), m_ProjGID.ToString());
        }

        public void SetDocMode(vdDocument doc, bool edit)
        {
            doc.FileProperties.FilePermissions = edit ? vdFileProperties.FilePermissionsEnum.Default : vdFileProperties.FilePermissionsEnum.Denied;
        }

        public vdLayer CopyLayerToDoc(vdLayer layer, vdDocument from, vdDocument to)
        {
            vdLayer nl = to.AddLayer(layer.Name);
            // A new dictionary is made, so later edits to one layer's XProperties leave the
            // other's alone.
            nl.XProperties = new Dictionary<string, string>(layer.XProperties);
            nl.Frozen = layer.Frozen;
            nl.Lock = layer.Lock;
            // ToList takes the figures before any clone is added, which matters when from and to
            // are the same document; deleted figures are skipped.
            foreach (vdFigure f in from.ActiveLayOut.Entities.Where(f => f.Layer == layer && !f.Deleted).ToList())
                to.ActiveLayOut.Entities.Add(f.CloneTo(to, nl));
            return nl;
        }

        public void MoveFigures(vdLayer layer, gPoint offset)
        {
            // Unlike CopyLayerToDoc, this moves deleted figures too.
            foreach (vdFigure f in layer.Document.ActiveLayOut.Entities.Where(f => f.Layer == layer))
                f.MoveBy(offset);
        }
    }
}
