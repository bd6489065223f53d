using System;
using System.Collections.Generic;
using Rhino.Geometry;
using P3 = Script_Instance.Vec3;

namespace RalvoNix.Hydro
{
    public static class HydroStaticsCore
    {
        // Datum hydrostatics of a closed, welded, outward-oriented triangle
        // mesh (metres) below the waterplane z = 0. A vertex at z = 0 counts
        // as dry, so faces lying in z = 0 belong to the waterplane, not the
        // wetted surface. Stations: ns (even) equal intervals h <= spacingM
        // over the submerged X range; the two end sections are cut 1e-6 h
        // inside the ends (a transom keeps its area).
        public static DatumHydroResult Evaluate(P3[] verts,int[] tris,double spacingM)
        {
            var r=new DatumHydroResult{StemX=double.NaN,WlMaxX=double.NaN,SubMinX=double.NaN,SubMaxX=double.NaN,
                CoBx=double.NaN,CoBy=double.NaN,CoBz=double.NaN,LcFx=double.NaN,LcLP=double.NaN,AoEdeg=double.NaN,
                StationX=new double[0],StationA=new double[0]};
            if(verts==null||tris==null){r.FullyDry=true;return r;}
            int nT=tris.Length/3;
            double minZ=double.MaxValue,subMinX=double.MaxValue,subMaxX=double.MinValue;
            double vol6=0,mX=0,mY=0,mZ=0,wsa2=0,lp2=0,lpx6=0;
            bool anyWet=false,anyDry=false;
            var wl=new List<(P3 a,P3 b)>();var wet=new List<int>();
            var v=new P3[3];var poly=new P3[4];
            for(int t=0;t<nT;t++){
                v[0]=verts[tris[3*t]];v[1]=verts[tris[3*t+1]];v[2]=verts[tris[3*t+2]];
                bool w0=v[0].Z<0,w1=v[1].Z<0,w2=v[2].Z<0;
                if(!(w0&&w1&&w2))anyDry=true;
                if(!(w0||w1||w2))continue;
                anyWet=true;wet.Add(t);
                // clip to z < 0 (vertex order kept); the piece runs exit→entry along z = 0
                int n=0,exit=-1,entry=-1;
                for(int k=0;k<3;k++){
                    P3 p=v[k],q=v[(k+1)%3];bool wp=p.Z<0,wq=q.Z<0;
                    if(wp)poly[n++]=p;
                    if(wp&&!wq){exit=n;poly[n++]=Cut(in p,in q);}
                    else if(!wp&&wq){entry=n;poly[n++]=Cut(in q,in p);}
                }
                for(int k=0;k<n;k++)Track(in poly[k],ref minZ,ref subMinX,ref subMaxX);
                for(int k=1;k+1<n;k++){
                    P3 a=poly[0],b=poly[k],c=poly[k+1];
                    AccumTet(in a,in b,in c,ref vol6,ref mX,ref mY,ref mZ);
                    P3 cr=P3.Cross(b-a,c-a);
                    wsa2+=cr.Length;
                    double ay=Math.Abs(cr.Y);lp2+=ay;lpx6+=ay*(a.X+b.X+c.X);
                }
                // waterline = cap boundary: the piece's z = 0 edge reversed (entry→exit),
                // counter-clockwise seen from +z for an outward mesh (shoelace > 0)
                if(exit>=0&&entry>=0){
                    P3 p=poly[entry],q=poly[exit];
                    if(p.X!=q.X||p.Y!=q.Y)wl.Add((p,q));
                }
            }
            r.FullyDry=!anyWet;r.FullySubmerged=anyWet&&!anyDry;
            if(!anyWet)return r;

            // volume/CoB: the cap lies in z = 0 through the origin and adds nothing
            r.Vol=vol6/6;r.Wsa=wsa2/2;r.Draft=Math.Max(0,-minZ);
            r.SubMinX=subMinX;r.SubMaxX=subMaxX;
            if(vol6>0){r.CoBx=mX/(4*vol6);r.CoBy=mY/(4*vol6);r.CoBz=mZ/(4*vol6);}
            // lateral plane: half the |XZ-projected| area of the closed wet surface
            r.Lpa=lp2/4;if(lp2>0)r.LcLP=lpx6/(3*lp2);

            // waterplane
            if(wl.Count>0){
                double a2=0,mx6=0,my6=0,xMin=double.MaxValue,xMax=double.MinValue,yMin=double.MaxValue,yMax=double.MinValue;
                foreach(var (p,q) in wl){
                    AccumCap(in p,in q,ref a2,ref mx6,ref my6);
                    xMin=Math.Min(xMin,Math.Min(p.X,q.X));xMax=Math.Max(xMax,Math.Max(p.X,q.X));
                    yMin=Math.Min(yMin,Math.Min(p.Y,q.Y));yMax=Math.Max(yMax,Math.Max(p.Y,q.Y));
                }
                r.StemX=xMin;r.WlMaxX=xMax;r.Lwl=xMax-xMin;r.Bwl=yMax-yMin;
                r.Wpa=a2/2;if(a2>0)r.LcFx=mx6/(3*a2);
                r.AoEdeg=AngleOfEntry(wl,xMin,xMax,MeshScale(verts));
            }

            // stations: section area at x = xs, shoelace in (y,z) of the cut
            // segments clipped to z <= 0; each segment runs along ex × n (region
            // on its left), and the closing cap in z = 0 adds nothing.
            double len=subMaxX-subMinX;
            if(!(spacingM>0)||!(len>0))return r;
            int ns=(int)Math.Min(65536.0,Math.Ceiling(len/spacingM-1e-9));
            if(ns<2)ns=2;if((ns&1)==1)ns++;
            double h=len/ns;
            var sx=new double[ns+1];var xe=new double[ns+1];var sa=new double[ns+1];
            for(int i=0;i<=ns;i++){sx[i]=i==ns?subMaxX:subMinX+i*h;xe[i]=sx[i];}
            xe[0]+=1e-6*h;xe[ns]-=1e-6*h;
            foreach(int t in wet){
                P3 a=verts[tris[3*t]],b=verts[tris[3*t+1]],c=verts[tris[3*t+2]];
                double lo=Math.Min(a.X,Math.Min(b.X,c.X)),hi=Math.Max(a.X,Math.Max(b.X,c.X));
                int i0=(int)Math.Max(0.0,Math.Floor((lo-subMinX)/h)),i1=(int)Math.Min(ns,Math.Ceiling((hi-subMinX)/h));
                P3 nrm=P3.Cross(b-a,c-a);
                for(int i=i0;i<=i1;i++){
                    // a vertex on the plane counts as +x side (each crossing triangle gives 2 points)
                    double da=a.X-xe[i],db=b.X-xe[i],dc=c.X-xe[i];
                    if(da==0)da=1e-300;if(db==0)db=1e-300;if(dc==0)dc=1e-300;
                    var s=new Span2();
                    CrossEdge(in a,in b,da,db,ref s);CrossEdge(in b,in c,db,dc,ref s);CrossEdge(in c,in a,dc,da,ref s);
                    if(s.Count<2)continue;
                    double y0=s.Y0,z0=s.Z0,y1=s.Y1,z1=s.Z1;
                    if(-(y1-y0)*nrm.Z+(z1-z0)*nrm.Y<0){double ty=y0,tz=z0;y0=y1;z0=z1;y1=ty;z1=tz;}
                    if(z0>0&&z1>0)continue;
                    if(z0>0){double u=z0/(z0-z1);y0+=u*(y1-y0);z0=0;}
                    else if(z1>0){double u=z1/(z1-z0);y1+=u*(y0-y1);z1=0;}
                    sa[i]+=0.5*(y0*z1-y1*z0);
                }
            }
            double sum=sa[0]+sa[ns],amax=0;
            for(int i=0;i<=ns;i++){if(i>0&&i<ns)sum+=(i&1)==1?4*sa[i]:2*sa[i];if(sa[i]>amax)amax=sa[i];}
            double vs=h/3*sum;
            r.StationX=sx;r.StationA=sa;r.Amax=amax;r.VolSections=double.IsNaN(vs)?0:vs;
            return r;
        }

        // point where edge wet→dry meets z = 0 (interpolated from the wet end,
        // so both triangles of a shared edge get the same point)
        private static P3 Cut(in P3 w,in P3 d)
        {
            if(d.Z==0)return d;
            double t=w.Z/(w.Z-d.Z);
            return new P3(w.X+t*(d.X-w.X),w.Y+t*(d.Y-w.Y),0);
        }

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
