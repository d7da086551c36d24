/*
 * Loads a binary heightmap grid and answers height queries in world coordinates or screen pixels,
 * and lets an attached step surface override the field where it reports a height. Parse checks and
 * builds the grid, and WithSteps returns a copy that shares that grid and adds the steps. A pixel
 * maps to the world as x = px/64 + py/32 and z = py/32 − px/64. UnprojectSteps inverts the
 * height-shifted projection for one pixel. It searches along that pixel's ray for the highest
 * parameter whose field height equals it, then adjusts the float result to reduce the projection
 * error.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using Microsoft.Xna.Framework;

namespace RenraDex.Game.Rendering.IndependentWorld3D;
internal sealed class IndependentPalaceWalkSurface
{
    /// <summary>
    /// Row-major grid of width*height samples, where index = iz*_width + ix; NaN entries are holes.
    /// </summary>
    private readonly float[] _heights;
    private readonly IndependentPalaceStepSurface _steps;
    private readonly int _width, _height;
    private readonly float _originX, _originZ, _step;
    internal bool HasSteps => _steps != null;
    /// <summary>
    /// Range of the grid alone; Parse starts both at 0, so this range always includes 0.
    /// </summary>
    internal float FieldMinHeight { get; }
    internal float FieldMaxHeight { get; }
    public float MinHeight { get; }
    public float MaxHeight { get; }
    private IndependentPalaceWalkSurface(float[] heights, int width, int height, float x, float z, float step,
        float min, float max, IndependentPalaceStepSurface steps = null)
    {
        _heights=heights;
        _width=width;
        _height=height;
        _originX=x;
        _originZ=z;
        _step=step;
        _steps=steps;
        FieldMinHeight=min;
        FieldMaxHeight=max;
        // The public range widens to cover the step surface too; UnprojectSteps uses it to bound
        // its search.
        MinHeight=steps==null?min:Math.Min(min,steps.MinHeight);
        MaxHeight=steps==null?max:Math.Max(max,steps.MaxHeight);
    }

    /// <summary>
    /// Passes the same heights array, so both instances read one grid.
    /// </summary>
    internal IndependentPalaceWalkSurface WithSteps(IndependentPalaceStepSurface steps)=>new(
        _heights,_width,_height,_originX,_originZ,_step,FieldMinHeight,FieldMaxHeight,steps);

    public static IndependentPalaceWalkSurface Parse(byte[] bytes)
    {
        // Header layout is magic, width, height, origin X, origin Z and cell size, all
        // little-endian, followed by width*height float32 samples.
        if (bytes.Length < 24 || !bytes.AsSpan(0, 4).SequenceEqual("FCH1"u8))
            throw new InvalidDataException("Invalid walk surface header");

        int width = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(4));
        int height = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(8));
        float x = BinaryPrimitives.ReadSingleLittleEndian(bytes.AsSpan(12));
        float z = BinaryPrimitives.ReadSingleLittleEndian(bytes.AsSpan(16));
        float scale = BinaryPrimitives.ReadSingleLittleEndian(bytes.AsSpan(20));

        // The length must match exactly, e.g. a 3×2 grid needs 24 + 6*4 = 48 bytes; the product is
        // computed as long so it cannot overflow.
        if (width is < 2 or > 4096 || height is < 2 or > 4096 ||
            (long)width * height > 8_000_000 || bytes.Length != 24L + (long)width * height * sizeof(float) ||
            !float.IsFinite(x + z + scale) || scale <= 0f || scale > 4f)
        {
            throw new InvalidDataException("Invalid walk surface dimensions");
        }

        var heights = new float[width * height];
        float min = 0f, max = 0f;
        for (int i = 0; i < heights.Length; i++)
        {
            float h = BinaryPrimitives.ReadSingleLittleEndian(bytes.AsSpan(24 + i * sizeof(float)));
            // NaN passes as a hole, but ±infinity and finite values outside [-100, 100] are
            // rejected.
            if (float.IsInfinity(h) || (float.IsFinite(h) && (h < -100f || h > 100f)))
                throw new InvalidDataException("Invalid walk surface elevation");
            heights[i] = h;
            if (float.IsFinite(h)) { min = Math.Min(min, h); max = Math.Max(max, h); }
        }
        return new IndependentPalaceWalkSurface(heights, width, height, x, z, scale, min, max);
    }

    internal float SamplePixel(Vector2 pixel)
    {
        // Uses the same pixel-to-world mapping as SampleField's callers, in double precision for
        // the step lookup.
        if (_steps!=null && _steps.TryHeight(pixel.X/64.0+pixel.Y/32.0,pixel.Y/32.0-pixel.X/64.0,out float stepHeight))
            return stepHeight;
        return SampleField(pixel.X/64f+pixel.Y/32f,pixel.Y/32f-pixel.X/64f);
    }

    public float Sample(float x, float z)
    {
        if (_steps!=null && _steps.TryHeight(x,z,out float stepHeight))
            return stepHeight;
        return SampleField(x,z);
    }

    /// <summary>
    /// True when the steps hit the pixel's ray or cover the world point under fieldHit, given in
    /// pixel space.
    /// </summary>
    internal bool StepAffectsRay(Vector2 pixel, Vector2 fieldHit)=>_steps!=null &&
        (_steps.TryRayHeight(pixel,out _) ||
         _steps.TryHeight(fieldHit.X/64.0+fieldHit.Y/32.0,fieldHit.Y/32.0-fieldHit.X/64.0,out _));

    /// <summary>
    /// Needs a step surface, because _steps is dereferenced with no null check; a non-finite pixel
    /// or a failed search returns the (-65536, -65536) marker.
    /// </summary>
    internal Vector2 UnprojectSteps(Vector2 pixel)
    {
        if (!float.IsFinite(pixel.X) || !float.IsFinite(pixel.Y))
            return new Vector2(-65536f,-65536f);

        // Holds the highest ray parameter found so far; a step hit seeds it, so only field points
        // at or above it can replace it.
        double best=double.NegativeInfinity;
        if (_steps.TryRayHeight(pixel,out double stepParameter))
            best=stepParameter;

        // A parameter t moves the world point by k*t along both x and z, which is a screen shift
        // of 39.19…*t pixels in Y divided by 32.
        const double k=39.191837310791016/32.0;
        double x0=pixel.X/64.0+pixel.Y/32.0;
        double z0=pixel.Y/32.0-pixel.X/64.0;

        // The search range is padded by 0.25 beyond the combined height range so that points on
        // the boundary are still found.
        double lo=MinHeight-0.25,hi=MaxHeight+0.25;
        var cuts=new List<double>{lo,hi};
        float ProjectionError(float x)
        {
            float y=SamplePixel(new Vector2(pixel.X,x));
            return MathF.Abs(x-39.191837310791016f*y-pixel.Y);
        }

        // Adds each t at which the ray crosses a grid line of one axis; between consecutive cuts
        // the ray stays inside one cell.
        void AddCuts(double origin,double fieldOrigin,int count)
        {
            double first=(origin+k*lo-fieldOrigin)/_step;
            double last=(origin+k*hi-fieldOrigin)/_step;
            if (last<0 || first>count-1) return;

            int i0=(int)Math.Max(0,Math.Ceiling(first));
            int i1=(int)Math.Min(count-1,Math.Floor(last));
            for (int i=i0;i<=i1;i++)
            {
                double c=(fieldOrigin+i*(double)_step-origin)/k;
                if (c>lo && c<hi) cuts.Add(c);
            }
        }

        AddCuts(x0,_originX,_width);
        AddCuts(z0,_originZ,_height);
        cuts.Sort();

        // The segments are visited in ascending order, and any segment lying wholly below best is
        // skipped.
        for (int ci=1;ci<cuts.Count;ci++)
        {
            double clo=cuts[ci-1];
            double chi=cuts[ci];
            if (chi-clo<1e-12 || chi<best) continue;

            // Evaluate strictly inside the branch, then clamp back into it.
            double probe=(clo+chi)*0.5;
            double probeX=(x0+k*probe-_originX)/_step;
            double probeZ=(z0+k*probe-_originZ)/_step;
            int ix=(int)Math.Floor(probeX);
            int iz=(int)Math.Floor(probeZ);
            bool valid=ix>=0 && iz>=0 && ix<_width-1 && iz<_height-1;
            double p00=0,p01=0,p10=0,p11=0;
            if (valid)
            {
                int index=iz*_width+ix;
                p00=_heights[index];
                p01=_heights[index+1];
                p10=_heights[index+_width];
                p11=_heights[index+_width+1];
                // Out-of-grid cells or cells with a NaN corner count as height 0, which matches
                // SampleField.
                valid=double.IsFinite(p00+p01+p10+p11);
            }

            // h(t=clo + u(chi-clo)) is a quadratic in bilinear coordinates
            // (u,w). Fit that residual once.
            double Error(double t)
            {
                // With height 0 the residual is t itself, so its only root is t=0.
                if (!valid) return t;
                double hx=(x0+k*t-_originX)/_step-ix;
                double hz=(z0+k*t-_originZ)/_step-iz;
                return t-((p00*(1-hx)+p01*hx)*(1-hz)+
                          (p10*(1-hx)+p11*hx)*hz);
            }

            double y0=Error(clo),ym=Error(probe),y1=Error(chi);
            // Fits y(u)=c2·u²+c1·u+c0 through u=0, 0.5 and 1; y(0.5)=c2/4+c1/2+c0 gives
            // c2=2(y1−2ym+y0).
            double c2=2*(y1-2*ym+y0),c1=y1-y0-c2,c0=y0;
            void Accept(double u)
            {
                if (!double.IsFinite(u) || u<-1e-10 || u>1+1e-10) return;
                // Roots only slightly outside [0, 1] are clamped; a candidate is dropped if it is
                // below best, if it leaves a residual above 1e-6, or if a step covers that spot.
                double t=clo+(chi-clo)*Math.Clamp(u,0,1);
                // Reject any analytic candidate that leaves even a tiny depth error.
                if (t<best || System.Math.Abs(Error(t))>1e-6 ||
                    _steps.TryHeight(x0+k*t,z0+k*t,out _)) return;
                best=t;
            }

            // Exact curve: the quadratic's <=2 branch roots.
            if (System.Math.Abs(c2)<1e-12)
            {
                // A residual that is zero across the whole segment accepts u=1, the segment's
                // highest parameter.
                if (System.Math.Abs(c1)>1e-12) Accept(-c0/c1);
                else if (System.Math.Abs(c0)<1e-12) Accept(1);
            }
            else
            {
                double d=c1*c1-4*c2*c0;
                if (d>=0)
                {
                    // Uses the cancellation-free form: the roots are q/c2 and c0/q, and q near
                    // zero means a double root at -c1/(2c2).
                    double q=-.5*(c1+Math.CopySign(Math.Sqrt(d),c1));
                    if (System.Math.Abs(q)>1e-20)
                    {
                        Accept(q/c2);
                        Accept(c0/q);
                    }
                    else Accept(-c1/(2*c2));
                }
            }
        }

        // When no field or step parameter is found, the step surface's quantized ray point is
        // used, or else the marker.
        if (!double.IsFinite(best))
            return _steps.TryQuantizedRayPoint(pixel,out Vector2 quantized)
                ? quantized
                : new Vector2(-65536f,-65536f);

        float initialY=(float)(pixel.Y+best*39.191837310791016);
        float bestError=ProjectionError(initialY);
        float py=initialY;
        float below=initialY;
        float above=initialY;
        // Checks the 8 float values on each side of the analytic Y and keeps the one with the
        // least re-sampled projection error; on a tie the earlier value stays.
        for (int i=0;i<8;i++)
        {
            below=MathF.BitDecrement(below);
            above=MathF.BitIncrement(above);

            foreach (float candidateY in new[]{below,above})
            {

                float error=ProjectionError(candidateY);
                if (error<bestError) { bestError=error; py=candidateY; }
            }
        }

        // Preserve pixel X and only correct the Y representation.
        var result=new Vector2(pixel.X,py);
        // An error no bigger than one ulp of pixel.Y keeps the original X.
        if (bestError<=MathF.Abs(MathF.BitIncrement(pixel.Y)-pixel.Y))
            return result;

        // Otherwise it searches a 17×17 grid of neighbouring floats around (pixel.X, py) and
        // scores each by the X drift squared plus the projection error squared.
        Span<float> xs=stackalloc float[17], ys=stackalloc float[17];
        xs[8]=pixel.X;
        ys[8]=py;
        for (int i=1;i<=8;i++)
        {
            xs[8-i]=MathF.BitDecrement(xs[9-i]);
            xs[8+i]=MathF.BitIncrement(xs[7+i]);
            ys[8-i]=MathF.BitDecrement(ys[9-i]);
            ys[8+i]=MathF.BitIncrement(ys[7+i]);
        }

        double bestDistance=bestError*(double)bestError;
        foreach (float x in xs)
        foreach (float y in ys)
        {
            float h=SamplePixel(new Vector2(x,y));
            double deltaX=(double)x-pixel.X;
            double error=y-39.191837f*h-pixel.Y;
            double distance=deltaX*deltaX+error*error;
            if (distance<bestDistance)
            {
                bestDistance=distance;
                result=new Vector2(x,y);
            }
        }
        return result;
    }

    internal float SampleField(float x,float z)
    {
        x=(x-_originX)/_step; z=(z-_originZ)/_step;
        // Queries outside the grid, at non-finite coordinates, return 0.
        if(!float.IsFinite(x+z)||x<0||z<0||x>_width-1||z>_height-1) return 0f;
        // Clamping keeps the far edge inside the last cell, e.g. width 3 with x=2 gives ix=1 and a
        // fraction of 1.
        int ix=Math.Min((int)x,_width-2),iz=Math.Min((int)z,_height-2),i=iz*_width+ix;
        float h00=_heights[i],h10=_heights[i+1],h01=_heights[i+_width],h11=_heights[i+_width+1];
        if(!float.IsFinite(h00+h10+h01+h11)) return 0f;
        float north=MathHelper.Lerp(h00,h10,x-ix),south=MathHelper.Lerp(h01,h11,x-ix);
        return MathHelper.Lerp(north,south,z-iz);
    }
}
