/*
 * Measures the inner and outer radii of a calibration target's angle-sweep region from a photo,
 * after a successful ring fit. Read fans 17 rays around each of 16 stations 22.5° apart, FindEdge
 * locates ring edges along those rays, and each sweep band's pair of edges defines a
 * squared-radius-per-progress map that Locate searches for the band's pattern. Locate samples and
 * high-pass filters the rays through ExtractPhoto and scores candidates with BestTemplate.
 * Stations with three consistent band hits yield fitted radii and per-band degree offsets, and the
 * medians of these form the solved result.
 */
using System.Linq;
using System.Numerics;

namespace DiscImageStudio.Core.Calibration;

public static partial class CalibrationAngleSweepReader
{
    /// <summary>
    /// Number of rays in each fan, spread evenly over ±22.5°, which gives a spacing of 45/16 =
    /// 2.8125°.
    /// </summary>
    private const int Rays = 17;
    /// <summary>
    /// Radial sampling pitch in millimetres, also used as the tolerance in the three-point
    /// consistency check.
    /// </summary>
    private const double Step = .05;
    /// <summary>
    /// Samples at each end of a trace that are left out of the energy sums, where the clamped box
    /// filter is least reliable.
    /// </summary>
    private const int TrimSamples = 3;

    public static CalibrationAngleSweepResult Read(CalibrationTarget target,
        IReadOnlyList<CalibrationRingObservation> observations, double canvasRadiusMm,
        Func<double,double,Vector3> samplePhoto, double? preferredAngleDegrees = null, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(observations);
        ArgumentNullException.ThrowIfNull(samplePhoto);
        token.ThrowIfCancellationRequested();
        // Six ring observations are required because ring i and ring i+3 serve as the inner and
        // outer edges of sweep band i.
        if (!target.HasAngleSweep || observations.Count != 6 || !double.IsFinite(canvasRadiusMm) || canvasRadiusMm <= 7.5)
            return new CalibrationAngleSweepResult(CalibrationAngleSweepStatus.InsufficientEvidence,null,0,0);
        CalibrationFitResult groove = CalibrationRingFitter.Fit(target, observations, token);
        if (!groove.Succeeded || groove.BestParameters is null)
            return new CalibrationAngleSweepResult(CalibrationAngleSweepStatus.InsufficientEvidence,null,0,0);
        var nominalRadius=observations.OrderBy(p=>p.RingIndex).Select(p=>p.RadiusMm).ToArray();
        CalibrationPoint? datum=observations.SelectMany(o=>o.Points??Array.Empty<CalibrationPoint>()).FirstOrDefault();
        // The first point's polar angle anchors the station grid when no preferred angle is given;
        // atan2 keeps it within -180..180, so adding 360 below keeps each station angle in 0..360.
        double firstAngle=preferredAngleDegrees??(datum is null?0:Math.Atan2(datum.Y,datum.X)*180/Math.PI);
        if(!double.IsFinite(firstAngle))firstAngle=0;
        int bestCoverage=0;bool conflicting=false;
        var readings=new List<Reading>();
        var nominal=new CalibrationGeometry(target.ParametersForGeometry(target.Parameters));
        // Squared-radius span of the fitted annulus, passed to Locate as its slope estimate.
        double span=groove.BestParameters.OuterRadiusMm*groove.BestParameters.OuterRadiusMm-groove.BestParameters.InnerRadiusMm*groove.BestParameters.InnerRadiusMm;
        for(int station16=0;station16<16;station16++)
        {
            double station=(firstAngle+station16*22.5+360)%360;
            // Math.SinCos returns (sin, cos) for each ray, so ray 0 sits 22.5° before the station
            // and ray 16 sits 22.5° after it.
            var stationRays=Enumerable.Range(0,Rays).Select(index=>Math.SinCos(((station+(index/16.0-.5)*45)*Math.PI/180)))
                .ToArray();
            var points=new List<Observation>(3);
            for(int index=0;index<target.AngleSweepStations.Count;index++)
            {
                token.ThrowIfCancellationRequested();
                CalibrationAngleSweepStation band=target.AngleSweepStations[index];
                var progress=target.WideBandProgress(index);
                var inner=FindEdge(nominalRadius[index],stationRays,samplePhoto);
                var outer=FindEdge(nominalRadius[index+3],stationRays,samplePhoto);
                if(inner is not {} a||outer is not {} b||b<=a)continue;
                // Straight line through (Start, a²) and (End, b²). For example, a=20, b=30, Start
                // 0 and End 1 give slope 500 and intercept 400, so progress .5 maps to
                // r=sqrt(650)≈25.5.
                double slope=(b*b-a*a)/(progress.End-progress.Start),intercept=a*a-slope*progress.Start;
                var point=Locate(band,intercept,slope,span,stationRays,samplePhoto,target.Parameters.TrackLengthMm,token);
                if(point!=null)points.Add(point);
            }
            bestCoverage=Math.Max(bestCoverage,points.Count);
            // A station counts only if all three bands were found and at least one shows angular
            // gain above .15.
            if(points.Count!=3||!points.Any(p=>p.AngularGain>.15)||points.Sum(p=>p.AngularGain)<.15)continue;
            var left=points[0];var right=points[2];
            // Interpolates the middle point's radius from the outer two, linearly in r² over
            // progress. With 20 mm at progress 0, 30 mm at 1 and the middle at .5, the estimate is
            // 25.50, so the measured middle radius must fall within 0.05 of it.
            double profileEstimate=Math.Sqrt(left.Radius*left.Radius+(points[1].Progress-left.Progress)/(right.Progress-left.Progress)*(right.Radius*right.Radius-left.Radius*left.Radius));
            if(!double.IsFinite(profileEstimate)||Math.Abs(profileEstimate-points[1].Radius)>Step){conflicting=true;continue;}
            double meanProgress=points.Average(a=>a.Progress),meanSquare=points.Average(a=>Square(a.Radius));
            // Least-squares slope of r² against progress, and below the fitted r² is evaluated at
            // progress 0 (inner) and progress 1 (outer).
            double fitSlope=points.Sum(a=>(a.Progress-meanProgress)*(Square(a.Radius)-meanSquare))/points.Sum(a=>Square(a.Progress-meanProgress));
            double fitInner=Math.Sqrt(meanSquare-meanProgress*fitSlope),fitOuter=Math.Sqrt(meanSquare+(1-meanProgress)*fitSlope);
            if(!double.IsFinite(fitInner)||!double.IsFinite(fitOuter)||fitInner<7.5||fitOuter<=fitInner||fitOuter>canvasRadiusMm||fitOuter>60)continue;
            // Turns each band's radius error into degrees per turn. A nominal radius of 30 with a
            // measured 30.3 gives 360·(0.9901−1) ≈ −3.56.
            double[] degrees=points.Select(point=>360*(nominal.AtProgress(point.Progress).Item1/point.Radius-1)).ToArray();
            readings.Add(new Reading(fitInner,fitOuter,station,degrees));
        }
        if(readings.Count==0)return new CalibrationAngleSweepResult(conflicting?CalibrationAngleSweepStatus.ConflictingStations:CalibrationAngleSweepStatus.InsufficientEvidence,null,bestCoverage,0);
        // Stations must agree on both radii within 0.12 mm, otherwise the sweep is reported as
        // conflicting.
        if(readings.Max(p=>p.Inner)-readings.Min(p=>p.Inner)>.12||readings.Max(p=>p.Outer)-readings.Min(p=>p.Outer)>.12)
            return new CalibrationAngleSweepResult(CalibrationAngleSweepStatus.ConflictingStations,null,bestCoverage,0);
        // Counts the 16 sectors whose centre lies within 22.5° of some accepted station, wrapping
        // the difference through IEEERemainder.
        int coveredSectors=Enumerable.Range(0,16).Count(i=>readings.Any(p=>Math.Abs(Math.IEEERemainder(firstAngle+i*22.5+11.25-p.Angle,360))<22.5));
        var solved=target.Parameters with { InnerRadiusMm=Median(readings.Select(s=>s.Inner)), OuterRadiusMm=Median(readings.Select(s=>s.Outer)) };
        return new CalibrationAngleSweepResult(CalibrationAngleSweepStatus.Success,solved,3,22.5*coveredSectors)
        { DegreesPerTurnOffset=Array.AsReadOnly(Enumerable.Range(0,3).Select(station=>Median(readings.Select(r=>r.DegreesPerTurn[station]))).ToArray()) };
    }

    private static double Square(double value)=>value*value;
    /// <summary>
    /// Averages the two middle sorted values, which coincide for odd counts: [1,2,3,4] gives 2.5.
    /// It needs at least one value.
    /// </summary>
    private static double Median(IEnumerable<double> values){var a=values.Order().ToArray();return(a[(a.Length-1)/2]+a[a.Length/2])/2;}
    private static double? FindEdge(double nominal,(double Sine,double Cosine)[] directions,Func<double,double,Vector3> sample)
    {
        var radii = new List<double>(Rays);
        foreach((double sine,double cosine)in directions)
        {
            // Probes span nominal ±0.7 mm. The .69 limit below rejects peaks at the outermost
            // probes.
            double bestContrast=0,bestRadius=nominal;
            for(int relative=-14;relative<=14;relative++)
            {
                // Contrast is the squared colour distance between samples 0.13 mm inside and
                // outside the probe radius.
                double probe=nominal+Step*relative,contrast=Vector3.DistanceSquared(sample((probe-.13)*cosine,(probe-.13)*sine),sample((probe+.13)*cosine,(probe+.13)*sine));
                if(contrast>bestContrast){bestContrast=contrast;bestRadius=probe;}
            }
            if(bestContrast>Square(.012) && Math.Abs(bestRadius-nominal)<.69)radii.Add(bestRadius);
        }
        // More than half the rays (at least 9 of 17) must find an edge, and the median absolute
        // deviation of their radii must stay within 0.18 mm.
        if(radii.Count<=Rays/2)return null;
        double result=Median(radii);
        return Median(radii.Select(r=>Math.Abs(r-result)))<=.18 ? result : null;
    }
    private static Observation? Locate(CalibrationAngleSweepStation station,double intercept,double slope,double slopeEstimate,
        (double Sine,double Cosine)[] directions,Func<double,double,Vector3> sample,double length,CancellationToken token)
    {
        // Searches the band's radial extent inset by 0.48 mm at each end. The sample count must
        // fall between 38 and 500, so a 2 mm span gives about 41 samples.
        double from=Math.Sqrt(intercept+slope*station.StartProgress)+.48;
        double to=Math.Sqrt(intercept+slope*station.EndProgress)-.48;
        int samples=(int)((to-from)/Step)+1;
        if(!double.IsFinite(from)||!double.IsFinite(to)||samples<38||samples>500)return null;
        var trace=ExtractPhoto(from,samples,directions,sample);if(trace is null)return null;
        var results=new List<(double Radius,Score Score)>();
        double virtualSlope=(Square(station.EndVirtualRadiusMm)-Square(station.StartVirtualRadiusMm))/(station.EndProgress-station.StartProgress);
        // Candidate radii step by 0.025 mm, keeping 0.1 mm clear of the ends of the trace.
        for(double virtualRadius=from+.1;virtualRadius<to-.1;virtualRadius+=.025)
        {
            token.ThrowIfCancellationRequested();
            double progress=(Square(virtualRadius)-intercept)/slope,radius=station.VirtualRadiusAt(progress);
            // Correction term that depends on the gap between the fitted r² slope and the band's
            // virtual slope, scaled by length over twice the cube of the radius.
            double factor=length*(slopeEstimate-virtualSlope)/(2*radius*radius*radius);
            Score score=BestTemplate(trace,samples,from-virtualRadius,factor*Square(2*virtualRadius/slope));
            results.Add((virtualRadius,score));
        }
        if(results.Count==0)return null;
        var best=results.MaxBy(s=>s.Score.Correlation);
        if(best.Score.Correlation<.24||best.Score.AngularGain<-.6||best.Score.Amplitude<.004
            ||best.Radius<from+.16||best.Radius>to-.16)return null;
        // Rejects an ambiguous match: any candidate more than 0.27 mm away scoring above 94% of
        // the best correlation.
        if(results.Any(s=>Math.Abs(s.Radius-best.Radius)>.27&&s.Score.Correlation>best.Score.Correlation*.94))return null;
        double progressPoint=(Square(best.Radius)-intercept)/slope;
        return new Observation(progressPoint,station.VirtualRadiusAt(progressPoint),best.Score.AngularGain);
    }
    /// <summary>
    /// Progress is where the match falls on the band. Radius is the band's virtual radius at that
    /// progress.
    /// </summary>
    private sealed record Observation(double Progress,double Radius,double AngularGain);
    private sealed record Reading(double Inner,double Outer,double Angle,double[] DegreesPerTurn);
    /// <summary>
    /// Cosine and Sine are cross-ray projections of one colour channel, and the weights are the
    /// sums of squared projection coefficients.
    /// </summary>
    private sealed record Trace(double[] Cosine,double[] Sine,double CosineWeight,double SineWeight,double Energy,double SineEnergy);
    private readonly record struct Score(double Correlation,double AngularGain,double Amplitude);
    private static Trace? ExtractPhoto(double from,int samples,(double Sine,double Cosine)[] directions,Func<double,double,Vector3> sample)
    {
        var rays = new Vector3[Rays][];
        var totals = Vector3.Zero;
        for(int ray=0;ray<Rays;ray++)
        {
            (double raySine,double rayCosine)=directions[ray];
            var row=rays[ray]=new Vector3[samples];
            for(int j=0;j<samples;j++){double r=from+j*Step;row[j]=sample(r*rayCosine,r*raySine);}
            var values=new double[samples];
            for(int axis=0;axis<3;axis++)
            {
                for(int j=0;j<samples;j++)values[j]=row[j][axis];
                HighPass(values);
                for(int j=0;j<samples;j++){row[j][axis]=(float)values[j];totals[axis]+=(float)Square(values[j]);}
            }
        }
        // Keeps the colour channel with the most high-passed energy, and ties go to the lower
        // channel.
        int channel=0;if(totals.Y>totals[channel])channel=1;if(totals.Z>totals[channel])channel=2;
        var cosine=new double[samples];var sine=new double[samples];
        double cosWeight=0,sinWeight=0,energy=0;
        for(int ray=0;ray<Rays;ray++)
        {(double sin,double cos)=Math.SinCos((ray/16.0-.5)*Math.PI/4);sinWeight+=sin*sin;cosWeight+=cos*cos;
            // Sine weights are antisymmetric across the fan, so the sine trace picks up intensity
            // that changes with angle, while the cosine trace acts as a weighted average.
            for(int j=0;j<samples;j++){double value=rays[ray][j][channel];cosine[j]+=value*cos;sine[j]+=value*sin;
                if(j>=TrimSamples&&j<samples-TrimSamples)energy+=value*value;}}
        double sineEnergy=0,threshold=(samples-6)*Rays*Square(1e-3);
        for(int j=TrimSamples;j<samples-TrimSamples;j++)sineEnergy+=Square(sine[j]);
        // The negated comparisons also reject NaN energies. The thresholds correspond to an RMS of
        // 0.001 per sample, and to 0.8e-3 times the sine weight for the sine trace.
        if(!(energy>threshold)||!(sineEnergy>(samples-6)*Square(.8e-3*sinWeight)))return null;
        return new Trace(cosine,sine,cosWeight,sinWeight,energy,sineEnergy);
    }
    private static void HighPass(Span<double>values)
    {
        Span<double> first=stackalloc double[values.Length];Span<double> second=stackalloc double[values.Length];
        Box(values,first);Box(first,second);
        // Subtracting a twice box-filtered copy, which amounts to a 45-sample triangular
        // smoothing, removes slow brightness trends.
        for(int i=0;i<values.Length;i++)values[i]-=second[i];
    }
    private static void Box(ReadOnlySpan<double>input,Span<double>output)
    {
        const int radius=11;double total=0;
        // A running sum over a 23-sample window. Indices past either end are clamped, so the edge
        // values repeat, and each step adds the sample entering the window and drops the one
        // leaving it.
        for(int i=-radius;i<=radius;i++)total+=input[Math.Clamp(i,0,input.Length-1)];
        for(int i=0;i<input.Length;i++){output[i]=total/(2*radius+1);
            total+=input[Math.Min(i+radius+1,input.Length-1)]-input[Math.Max(i-radius,0)];}
    }
}
