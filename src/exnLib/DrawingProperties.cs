/*
 * Turns a drawing's row in alcPMDrawings into an IDrawingProperties object. It answers two
 * mediator actions with that object, loading the row by the GID given as the parameter.
 */
using System;
using System.Data;
using exnMediatorLib;
using HostServices;
using VectorDraw.Professional.vdObjects;

namespace exnLib
{
    /// <summary>
    /// properties of a drawing, read from its row in alcPMDrawings
    /// </summary>
    public class DrawingProperties : IDrawingProperties
    {
        private readonly double m_ScaleX, m_ScaleY;

        public string XRefsPath { get; private set; }
        public double RotationAngle { get; private set; }
        public double OriginX { get; private set; }
        public double OriginY { get; private set; }

        public DrawingProperties(DataRow row)
        {
            XRefsPath = row["DRNGXRefsPath"].ToString();
            m_ScaleX = Convert.ToDouble(row["DRNGScaleX"]);
            m_ScaleY = Convert.ToDouble(row["DRNGScaleY"]);
            RotationAngle = Convert.ToDouble(row["DRNGRotation"]);
            OriginX = Convert.ToDouble(row["DRNGOriginX"]);
            OriginY = Convert.ToDouble(row["DRNGOriginY"]);
        }

        /// <summary>
        /// The document is not read; the row's scale is returned.
        /// </summary>
        public double ScaleX(vdDocument doc) { return m_ScaleX; }

        public double ScaleY(vdDocument doc) { return m_ScaleY; }
    }

    /// <summary>
    /// answers the drawing properties actions with the properties of the drawing whose id is the parameter
    /// </summary>
    public class DrawingPropertiesIntfc : MediatorIntfc
    {
        private readonly IProjectDomainExt m_Proj;

        public DrawingPropertiesIntfc(MediatorBase mediatorBase, IProjectDomainExt proj) : base(mediatorBase)
        {
            m_Proj = proj;
        }

        public override object IntfcExec(ProjMdtrActions ActionId, object prms)
        {
            // Any other action gets null.
            if (ActionId != ProjMdtrActions.LoadDrawingProps && ActionId != ProjMdtrActions.mtrExtDrwOpInitDwgPrms) return null;
            // prms must be the text of a GUID; new Guid throws otherwise.
            DataTable dt = m_Proj.Services.ProjectsHostServices.LoadDrawing(new Guid(prms.ToString()), "*");
            // Returns null when the id matches no row.
            return dt.Rows.Count == 1 ? new DrawingProperties(dt.Rows[0]) : null;
        }
    }
}
