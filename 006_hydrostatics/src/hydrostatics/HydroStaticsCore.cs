using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace RalvoNix.Hydro
{
    public static class HydroStaticsCore
    {
        // Angle of entry in degrees, measured between the stem and the
        // waterline crossing one unit past the stem.
        // Returns NaN if the waterline does not reach that far.
        private static double AngleOfEntry(
            List<(P3 a, P3 b)> wlSegs,
            double stemX,
            double maxX,
            double scale)
        {
            // reference x: one unit past the stem
            double refX = stemX + 1.0;
            if (maxX < refX) return double.NaN;

            double eps = Math.Max(1e-6, 0.001 * Math.Max(scale, 1.0));

            // connected stem points: waterline endpoints at x ≈ stemX
            double sumY = 0.0;
            int stemCount = 0;
            foreach (var (p, q) in wlSegs)
            {
                if (p.X <= stemX + eps) { sumY += p.Y; stemCount++; }
                if (q.X <= stemX + eps) { sumY += q.Y; stemCount++; }
            }
            double stemY = stemCount > 0 ? sumY / stemCount : 0.0;

            // outboard extent at refX: max Y crossing x = refX
            double railY = double.MinValue;
            foreach (var (p, q) in wlSegs)
            {
                double dp = p.X - refX, dq = q.X - refX;
                if (dp == 0) railY = Math.Max(railY, p.Y);
                if (dq == 0) railY = Math.Max(railY, q.Y);
                if ((dp < 0 && dq > 0) || (dp > 0 && dq < 0))
                {
                    double t = dp / (dp - dq);
                    railY = Math.Max(railY, p.Y + t * (q.Y - p.Y));
                }
            }

            if (railY == double.MinValue) return double.NaN;

            // AoE = |atan((railY - stemY) / 1.0)|  [refX - stemX = 1.0 → dx = 1]
            return Math.Abs(Math.Atan2(railY - stemY, 1.0)) * 180.0 / Math.PI;
        }


        // Up to two points where a triangle's edges cross a section plane.
        private struct Span2
        {
            public int Count; public double Y0,Z0,Y1,Z1;
        }

        private static void CrossEdge(in P3 p,in P3 q,double dp,double dq,ref Span2 seg){
            if(!(dp<0&&dq>0)&&!(dp>0&&dq<0))return;
            if(seg.Count>=2)return;
            double t=dp/(dp-dq);double y=p.Y+t*(q.Y-p.Y);double z=p.Z+t*(q.Z-p.Z);
            if(seg.Count==0){seg.Y0=y;seg.Z0=z;}else{seg.Y1=y;seg.Z1=z;}
            seg.Count++;
        }

        // Divergence-theorem accumulators (no per-triangle alloc):
        // vol6 = 6V, (mX,mY,mZ) = moment numerators
        private static void AccumTet(in P3 a,in P3 b,in P3 c,
            ref double vol6,ref double mX,ref double mY,ref double mZ)
        {
            double d=P3.Dot(in a,P3.Cross(in b,in c));
            vol6+=d;
            double w=a.X+b.X+c.X,x=a.Y+b.Y+c.Y,z=a.Z+b.Z+c.Z;
            mX+=d*w;mY+=d*x;mZ+=d*z;
        }

        // waterplane shoelace contribution (planimetry at z=0)
        private static void AccumCap(in P3 p,in P3 q,ref double a2,ref double mx6,ref double my6)
        {
            double cr=p.X*q.Y-q.X*p.Y;
            a2+=cr;mx6+=(p.X+q.X)*cr;my6+=(p.Y+q.Y)*cr;
        }

        private static void Track(in P3 p,ref double minZ,ref double subMinX,ref double subMaxX)
        {
            if(p.Z<minZ)minZ=p.Z;
            if(p.X<subMinX)subMinX=p.X;if(p.X>subMaxX)subMaxX=p.X;
        }

        // bounding-box diagonal of the vertices
        private static double MeshScale(P3[] verts)
        {
            double xMin=double.MaxValue,xMax=double.MinValue;
            double yMin=double.MaxValue,yMax=double.MinValue;
            double zMin=double.MaxValue,zMax=double.MinValue;
            foreach(P3 v in verts){
                if(v.X<xMin)xMin=v.X;if(v.X>xMax)xMax=v.X;
                if(v.Y<yMin)yMin=v.Y;if(v.Y>yMax)yMax=v.Y;
                if(v.Z<zMin)zMin=v.Z;if(v.Z>zMax)zMax=v.Z;
            }
            double dx=xMax-xMin,dy=yMax-yMin,dz=zMax-zMin;
            return Math.Sqrt(dx*dx+dy*dy+dz*dz);
        }
    }
}
