/*
 * Holds a padded voxel grid of one byte per cell and the steps that classify the cells. Rasterize
 * fills each XY column between sorted pairs of surface crossings with a flag bit. Fill then floods
 * outdoor cells from the corner cell and groups the remaining empty cells into enclosed regions.
 * The flag bits are 1 and 2 for rasterized solids, 4 for outdoor and 8 for filled interior.
 * Rasterize must run before Fill, because Fill treats only cells that are exactly 0 as passable.
 */
namespace SolraZo.Core;

public sealed class ExteriorGrid
{
    /// <summary>
    /// At this cap the cell array fits in a single int-indexed byte array.
    /// </summary>
    public const long MaxCells=64_000_000L;
    public int X{get;}public int Y{get;}public int Z{get;}public double H{get;}
    public Point3 Origin{get;}public byte[]Cells{get;}
    /// <summary>
    /// The index is x-major. Example: with X = 10 and Y = 5, cell (1,2,3) is 1 + 10*(2 + 15) = 171.
    /// </summary>
    public int Index(int x,int y,int z)=>x+X*(y+Y*z);
    public Point3 Center(int x,int y,int z)=>Origin+new Point3((x+0.5)*H,(y+0.5)*H,(z+0.5)*H);
    public ExteriorGrid(Bounds b,double h)
    {
        H=h;
        // Two cells of padding on each side (+4 per axis) keep cell 0 outside every mesh, so the
        // flood fill can seed there.
        Origin=new Point3(b.MinX-2*h,b.MinY-2*h,b.MinZ-2*h);
        double fx=Math.Ceiling(b.X/h)+4,fy=Math.Ceiling(b.Y/h)+4,fz=Math.Ceiling(b.Z/h)+4;
        double cells=fx*fy*fz;
        if(!double.IsFinite(cells)||cells>MaxCells)
            throw new ExteriorResolutionException(cells>long.MaxValue?long.MaxValue:(long)cells,h,h*Math.Pow(cells/(MaxCells*0.90),1.0/3.0),null);
        X=(int)fx;Y=(int)fy;Z=(int)fz;Cells=new byte[checked(X*Y*Z)];
    }
    public (int x,int y,int z)At(Point3 p)=>(
        (int)Math.Floor((p.X-Origin.X)/H),
        (int)Math.Floor((p.Y-Origin.Y)/H),
        (int)Math.Floor((p.Z-Origin.Z)/H));
    /// <summary>
    /// Outside the grid, Get reports 4, so probes past the edge count as outdoor.
    /// </summary>
    public byte Get(int x,int y,int z)=>x<0||y<0||z<0||x>=X||y>=Y||z>=Z?(byte)4:Cells[Index(x,y,z)];
    public byte Get(Point3 p){var i=At(p);return Get(i.x,i.y,i.z);}
    public static bool Solid(byte v)=>(v&(1|2|8))!=0;
    public void Rasterize(IReadOnlyList<Triangle>mesh,byte flag,Action<string>progress,CancellationToken cancel)
    {
        PrintMesh.Validate(mesh);var intersections=new Dictionary<int,List<double>>();int n=0;
        foreach(var t in mesh)
        {
            if((++n)%2048==0){cancel.ThrowIfCancellationRequested();progress("Sampling architectural surfaces");}
            // This is twice the signed XY area. Triangles that are vertical in plan are skipped,
            // because the vertical sampling rays cross only the non-vertical faces.
            double det=(t.B.Y-t.C.Y)*(t.A.X-t.C.X)+(t.C.X-t.B.X)*(t.A.Y-t.C.Y);
            if(Math.Abs(det)<1e-14)continue;
            // The range keeps only columns whose cell centres fall within the triangle's XY
            // extent.
            int minx=Math.Max(0,(int)Math.Ceiling((Math.Min(t.A.X,Math.Min(t.B.X,t.C.X))-Origin.X)/H-.5));
            int maxx=Math.Min(X-1,(int)Math.Floor((Math.Max(t.A.X,Math.Max(t.B.X,t.C.X))-Origin.X)/H-.5));
            int miny=Math.Max(0,(int)Math.Ceiling((Math.Min(t.A.Y,Math.Min(t.B.Y,t.C.Y))-Origin.Y)/H-.5));
            int maxy=Math.Min(Y-1,(int)Math.Floor((Math.Max(t.A.Y,Math.Max(t.B.Y,t.C.Y))-Origin.Y)/H-.5));
            for(int y=miny;y<=maxy;y++)
                for(int x=minx;x<=maxx;x++)
                {
                    var p=Center(x,y,0);
                    double u=((t.B.Y-t.C.Y)*(p.X-t.C.X)+(t.C.X-t.B.X)*(p.Y-t.C.Y))/det;
                    double v=((t.C.Y-t.A.Y)*(p.X-t.C.X)+(t.A.X-t.C.X)*(p.Y-t.C.Y))/det;
                    if(u<-1e-9||v<-1e-9||u+v>1.000000001)continue;
                    int key=x+X*y;
                    if(!intersections.TryGetValue(key,out var list))intersections[key]=list=new List<double>();
                    // Barycentric weights interpolate the height where this column's ray crosses
                    // the triangle.
                    list.Add(u*t.A.Z+v*t.B.Z+(1-u-v)*t.C.Z);
                }
        }
        foreach(var ray in intersections)
        {
            cancel.ThrowIfCancellationRequested();ray.Value.Sort();
            var filtered=new List<double>();
            foreach(double z in ray.Value)
                if(filtered.Count==0||Math.Abs(z-filtered[^1])>H*1e-7)filtered.Add(z);
            ray.Value.Clear();ray.Value.AddRange(filtered);
            // An odd count leaves inside and outside undefined for this column, so the whole
            // rasterization fails.
            if(ray.Value.Count%2!=0)throw new InvalidOperationException("A sampling ray has an ambiguous surface crossing. Change resolution or use detailed mode; enclosure was not inferred.");
            int x=ray.Key%X,y=ray.Key/X;
            for(int i=0;i<ray.Value.Count;i+=2)
            {
                // Between each entry and exit, only cells whose centres lie in that span get the
                // flag.
                int a=Math.Max(0,(int)Math.Ceiling((ray.Value[i]-Origin.Z)/H-.5));
                int b=Math.Min(Z-1,(int)Math.Floor((ray.Value[i+1]-Origin.Z)/H-.5));
                for(int z=a;z<=b;z++)Cells[Index(x,y,z)]|=flag;
            }
        }
    }
    public List<FilledRegion>Fill(Action<string>progress,CancellationToken cancel)
    {
        // One queue of Cells.Length serves both passes, since each cell is queued at most once per
        // flood.
        var queue=new int[Cells.Length];int tail=0;
        void Add(int n){if(Cells[n]==0){Cells[n]=4;queue[tail++]=n;}}
        void Neighbors(int n,Action<int>add)
        {
            int x=n%X,y=(n/X)%Y,z=n/(X*Y);
            if(x>0)add(n-1);if(x+1<X)add(n+1);if(y>0)add(n-X);if(y+1<Y)add(n+X);if(z>0)add(n-X*Y);if(z+1<Z)add(n+X*Y);
        }
        int head=0;Add(0);
        while(head<tail){int n=queue[head++];Neighbors(n,Add);if(head%262144==0){cancel.ThrowIfCancellationRequested();progress("Finding outdoor-connected voids");}}
        var regions=new List<FilledRegion>();
        for(int i=0;i<Cells.Length;i++)
        {
            if(i%262144==0)cancel.ThrowIfCancellationRequested();
            if(Cells[i]!=0)continue;
            tail=0;head=0;int minX=X,minY=Y,minZ=Z,maxX=0,maxY=0,maxZ=0;
            // Each interior region is flooded and marked 8 right away, so the scan never picks up
            // the same region twice.
            void Inner(int n){if(Cells[n]==0){Cells[n]=8;queue[tail++]=n;}}
            Inner(i);
            while(head<tail)
            {
                int n=queue[head++];int x=n%X,y=(n/X)%Y,z=n/(X*Y);
                minX=Math.Min(minX,x);minY=Math.Min(minY,y);minZ=Math.Min(minZ,z);maxX=Math.Max(maxX,x);maxY=Math.Max(maxY,y);maxZ=Math.Max(maxZ,z);Neighbors(n,Inner);
                if(head%262144==0)cancel.ThrowIfCancellationRequested();
            }
            // Bounds run from the lowest cell's min corner to the highest cell's far face, in
            // world units.
            regions.Add(new FilledRegion(tail,new Bounds(
                Origin.X+minX*H,Origin.Y+minY*H,Origin.Z+minZ*H,
                Origin.X+(maxX+1)*H,Origin.Y+(maxY+1)*H,Origin.Z+(maxZ+1)*H)));
        }
        return regions;
    }
}
