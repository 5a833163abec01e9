/*
 * Finds where stored visual samples (template patches or single colours) appear in an RGB24 frame,
 * using only local pixel arithmetic. FindHits shrinks the frame to a coarse copy, and to a finer
 * copy when a small or mid-band wide sample needs it. When an empty reference frame is given, it
 * also builds a per-pixel change mask so that only changed areas are scanned. CollectHits slides
 * each sample over the chosen copy, scores every position by weighted colour error (with a luma
 * shape-and-gradient retry) and maps matches back to full-frame coordinates. FindHits then merges
 * near-duplicate hits, limits floods, recentres hits away from excluded rects and orders them by
 * sample order, then X.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvvoVio.Core;

/// <summary>Локальный поиск объектов (иконки, атрибуты) без внешних сервисов.</summary>
public static class ObjectSearch
{
    /// <summary>
    /// Longest side, in pixels, of the coarse copy that most samples are scanned on.
    /// </summary>
    public const int SearchMaxSide = 560;
    /// <summary>
    /// Longest side of the finer copy, used only for samples where NeedsFineSearch is true.
    /// </summary>
    public const int SearchMaxSideFine = 960;
    /// <summary>
    /// Template samples whose longer side is below this value are searched on the fine copy.
    /// </summary>
    public const int FineSearchMinSide = 100;
    /// <summary>
    /// Default score limit for template samples without their own tolerance; a lower score means a
    /// closer match.
    /// </summary>
    public const double MatchThreshold = 32.0;
    /// <summary>
    /// Most hits kept per non-colour sample once flood trimming applies.
    /// </summary>
    public const int FloodKeptLimit = 20;
    /// <summary>
    /// Score margin above the best hit that a hit must stay within when a sample floods.
    /// </summary>
    public const double UniqueGap = 4.0;
    /// <summary>
    /// Count of raw candidates at which CollectHits stops scanning a sample.
    /// </summary>
    public const int RawFloodAbort = 2500;

    /// <summary>
    /// Colour samples never use the fine copy. A template sample does if it is small (80x40 →
    /// longest side 80 &lt; 100 → true) or falls in the mid wide band (150x70 → true), while 200x40
    /// → false.
    /// </summary>
    public static bool NeedsFineSearch(int width, int height, bool byColor)
    {
        if (byColor)
            return false;
        if (Math.Max(width, height) < FineSearchMinSide)
            return true;
        return width >= 120 && height >= 56 && height <= 96;
    }

    /// <summary>
    /// Sliding step in screen-copy pixels. Colour samples check every pixel. For a template, the
    /// step is a quarter of the smaller patch side divided by eight, kept between 1 and 4: a 40x20
    /// patch → 20/8 = 2, and a 64x64 patch → 4. Unclipped scans use a step of at least 2, so an 8x8
    /// patch gets 1 only when clipped.
    /// </summary>
    public static int SlideStep(bool byColor, int patchW, int patchH, bool clipped)
    {
        if (byColor)
            return 1;
        var step = Math.Max(1, Math.Min(4, Math.Min(patchW, patchH) / 8));
        if (!clipped)
            step = Math.Max(step, 2);
        return step;
    }

    /// <summary>
    /// Picks the comparison grid size from the sample's aspect ratio; zero or negative sizes are
    /// treated as 1.
    /// </summary>
    public static (int w, int h) TemplateGrid(int width, int height)
    {
        width = Math.Max(1, width);
        height = Math.Max(1, height);
        var aspect = (double)width / height;
        if (aspect >= 1.8)
        {
            // Wide samples in the same band as NeedsFineSearch get a 96-wide grid. 150x70 has
            // aspect 2.14, 96/2.14 ≈ 45, clamped to 24 → (96,24). 200x40 is outside the band: 48/5
            // = 9.6 → 10 → (48,10).
            var mid = width >= 120 && height >= 56 && height <= 96;
            var gw = mid ? 96 : 48;
            var gh = mid
                ? Math.Clamp((int)Math.Round(gw / aspect), 16, 24)
                : Math.Clamp((int)Math.Round(gw / aspect), 8, 20);
            return (gw, gh);
        }
        if (aspect <= 0.55)
            return (Math.Clamp((int)Math.Round(48.0 * aspect), 8, 20), 48);
        // Near-square samples: 40x30 → (48,48), and 20x20 → (24,24).
        if (Math.Max(width, height) >= 32)
            return (48, 48);
        return (24, 24);
    }

    /// <summary>Сетка для поиска пустого атрибута.</summary>
    public static (int w, int h) PresenceGrid(int width, int height)
    {
        // Like TemplateGrid, but the wide branch starts at aspect 1.6 instead of 1.8 and allows a
        // height of 10 to 18. 80x48 has aspect 1.67, and 48/1.67 ≈ 29 is clamped to 18 → (48,18),
        // where TemplateGrid would give (48,48).
        width = Math.Max(1, width);
        height = Math.Max(1, height);
        var aspect = (double)width / height;
        if (aspect >= 1.6)
        {
            const int gw = 48;
            return (gw, Math.Clamp((int)Math.Round(gw / aspect), 10, 18));
        }
        return TemplateGrid(width, height);
    }

    /// <summary>
    /// Rects under 8 pixels on a side are usable only for colour samples of at least 1x1 (a 4x4
    /// colour sample → true, a 4x4 template → false). Larger template samples also need a template
    /// file name.
    /// </summary>
    public static bool HasUsableSample(EventSample sample)
    {
        if (sample.Rect.W < 8 || sample.Rect.H < 8)
            return sample.Kind == EventSampleKind.Color && sample.Rect.W >= 1 && sample.Rect.H >= 1;
        if (sample.Kind == EventSampleKind.Color)
            return true;
        return !string.IsNullOrWhiteSpace(sample.TemplateFile);
    }

    /// <summary>
    /// Copies a VisualObject into an EventSample whose rect has only a size; X and Y stay at their
    /// defaults. The id gets an "object-" prefix.
    /// </summary>
    public static EventSample FromObject(VisualObject item) => new()
    {
        Id = "object-" + item.Id,
        Name = item.Name,
        Kind = item.Kind,
        Rect = new SiteRect { W = item.PatchWidth, H = item.PatchHeight },
        TemplateFile = item.TemplateFile,
        MaskFile = item.MaskFile,
        Contour = item.Contour,
        ColorR = item.ColorR,
        ColorG = item.ColorG,
        ColorB = item.ColorB,
        ColorTolerance = item.ColorTolerance,
        ColorHint = item.ColorHint,
        ColorHintX = item.ColorHintX,
        ColorHintY = item.ColorHintY,
        DeadW = item.DeadW,
        DeadH = item.DeadH,
    };

    /// <summary>
    /// Returns the event's work rect as a search clip, or null (meaning search the whole frame)
    /// when there is no rect or it is under 24 pixels on a side.
    /// </summary>
    public static SiteRect? AccessClip(SiteEvent evt, int frameW, int frameH)
    {
        var work = evt.WorkRect;
        if (work is null || work.W < 24 || work.H < 24)
            return null;
        // A work rect within 8 pixels of the top-left that covers the frame to within 16 pixels is
        // treated as full-frame: 0,0,1920x1080 on a 1920x1080 frame → null.
        if (frameW > 0 && frameH > 0 && work.X <= 8 && work.Y <= 8 &&
            work.W >= frameW - 16 && work.H >= frameH - 16)
            return null;
        return work;
    }

    /// <summary>
    /// Drops exclusion rects under 8 pixels on a side; a null list yields an empty one.
    /// </summary>
    public static IReadOnlyList<SiteRect> ExcludeRects(SiteEvent evt) =>
        (evt.ExcludeRects ?? new List<SiteRect>()).Where(rect => rect.W >= 8 && rect.H >= 8).ToList();

    /// <summary>
    /// Combines event and sample tolerances: when both are positive, the smaller one wins. A colour
    /// sample with no tolerance counts as 24, so an event tolerance of 16 gives 16. A template
    /// sample with none falls back to the event value, and 0 is returned when neither is set.
    /// </summary>
    public static int ResolveTolerance(SiteEvent evt, EventSample sample)
    {
        var sampleTol = sample.ColorTolerance > 0
            ? sample.ColorTolerance
            : sample.Kind == EventSampleKind.Color ? 24 : 0;
        if (evt.SearchTolerance > 0 && sampleTol > 0)
            return Math.Min(evt.SearchTolerance, sampleTol);
        if (sampleTol > 0)
            return sampleTol;
        return evt.SearchTolerance > 0 ? evt.SearchTolerance : 0;
    }

    /// <summary>
    /// Nearest-neighbour resize of packed RGB24 (3 bytes per pixel, row-major). The target size is
    /// at least 1x1, and the source index is capped at the last row and column.
    /// </summary>
    public static byte[] ScaleRgb(byte[] src, int sw, int sh, int dw, int dh)
    {
        dw = Math.Max(1, dw);
        dh = Math.Max(1, dh);
        var dst = new byte[dw * dh * 3];
        for (var y = 0; y < dh; y++)
        {
            // Integer source index: from a width of 4 to a width of 2, x=0 → 0 and x=1 → 2.
            var sy = Math.Min(sh - 1, y * sh / dh);
            for (var x = 0; x < dw; x++)
            {
                var sx = Math.Min(sw - 1, x * sw / dw);
                var s = (sy * sw + sx) * 3;
                var d = (y * dw + x) * 3;
                dst[d] = src[s];
                dst[d + 1] = src[s + 1];
                dst[d + 2] = src[s + 2];
            }
        }
        return dst;
    }

    /// <summary>
    /// Scales so the longer side is at most maxSide, never enlarging: 1920x1080 at 560 → scale
    /// 0.2917 → 560x315. A 400x300 frame keeps its size but is still copied through ScaleRgb.
    /// </summary>
    public static (byte[] rgb, int w, int h) Downsample(byte[] src, int sw, int sh, int maxSide)
    {
        var scale = Math.Min(1.0, (double)maxSide / Math.Max(sw, sh));
        var dw = Math.Max(1, (int)Math.Round(sw * scale));
        var dh = Math.Max(1, (int)Math.Round(sh * scale));
        return (ScaleRgb(src, sw, sh, dw, dh), dw, dh);
    }

    /// <summary>
    /// Returns hits in full-frame coordinates. An empty sample list or a frame size under 1 gives
    /// an empty list. emptyRgb must share the full frame's size, because it is scaled with fullW
    /// and fullH.
    /// </summary>
    public static List<ObjectHit> FindHits(
        byte[] fullRgb, int fullW, int fullH,
        IReadOnlyList<ObjectSearchSample> samples,
        SiteRect? clip = null,
        IReadOnlyList<SiteRect>? excludes = null,
        byte[]? emptyRgb = null,
        bool ignorePale = false)
    {
        var hits = new List<ObjectHit>();
        if (samples.Count == 0 || fullW < 1 || fullH < 1)
            return hits;

        // With an empty reference frame, pale pixels are always ignored, both in the change mask
        // and in scoring.
        ignorePale = ignorePale || (emptyRgb is not null && emptyRgb.Length > 0);

        var (coarse, cw, ch) = Downsample(fullRgb, fullW, fullH, SearchMaxSide);
        byte[]? fine = null;
        int fw = 0;
        int fh = 0;
        bool[]? changeCoarse = null;
        bool[]? changeFine = null;

        // Compares the coarse copy with the reference scaled to the same size. If 55% or more of
        // pixels changed, the frame counts as unlike the reference and no hits are returned.
        if (emptyRgb is not null && emptyRgb.Length > 0)
        {
            var emptyCoarse = ScaleRgb(emptyRgb, fullW, fullH, cw, ch);
            changeCoarse = BuildChangeMask(coarse, emptyCoarse, cw, ch, threshold: 22, ignorePale: ignorePale);
            if (ChangeMaskPercent(changeCoarse) >= 55)
                return hits;
        }

        var all = new List<ObjectHit>();
        // Maps each sample id to its list position for the final sort; if an id repeats, its last
        // position wins.
        var order = new Dictionary<string, int>(samples.Count);
        for (var i = 0; i < samples.Count; i++)
            order[samples[i].Id] = i;

        foreach (var sample in samples)
        {
            // The fine copy and its change mask are built lazily and at most once, then shared by
            // every later sample that needs them.
            var wantFine = NeedsFineSearch(sample.Width, sample.Height, sample.ByColor);
            if (wantFine && fine is null)
            {
                (fine, fw, fh) = Downsample(fullRgb, fullW, fullH, SearchMaxSideFine);
            }
            if (wantFine && fine is not null && changeFine is null && emptyRgb is not null && emptyRgb.Length > 0)
                changeFine = BuildChangeMask(fine, ScaleRgb(emptyRgb, fullW, fullH, fw, fh), fw, fh, threshold: 22, ignorePale: ignorePale);
            var screen = wantFine && fine is not null ? fine : coarse;
            var sw = wantFine && fine is not null ? fw : cw;
            var sh = wantFine && fine is not null ? fh : ch;
            // The change mask matches the chosen copy's size; without a reference frame it stays
            // null and every position is scanned.
            var changeMask = wantFine && changeFine is not null ? changeFine : changeCoarse;

            // Raw hits are sorted by ascending score, so the merge below keeps the best candidate
            // of each cluster.
            var raw = CollectHits(sample, fullW, fullH, screen, sw, sh, clip, excludes, changeMask, ignorePale);
            raw.Sort((a, b) => a.Diff.CompareTo(b.Diff));

            // Merge box is two thirds of the sample size, at least 8 pixels. A 30-pixel-wide
            // sample → 20, so candidates less than 10 pixels away in X (and close in Y) are
            // folded.
            var mergeW = Math.Max(8, sample.Width * 2 / 3);
            var mergeH = Math.Max(8, sample.Height * 2 / 3);
            var snapped = new List<ObjectHit>();
            foreach (var cand in raw)
            {
                // Candidates are dropped near an already kept hit of this sample or near any
                // earlier sample's hit, so earlier samples in the list claim shared spots.
                if (snapped.Any(other => Inside(other, mergeW, mergeH, cand)) ||
                    all.Any(existing => Inside(existing, mergeW, mergeH, cand)))
                    continue;
                snapped.Add(cand);
            }

            // When a sample floods the screen, first keep only hits within UniqueGap of the best
            // diff, then cap at FloodKeptLimit by diff. Colour samples are exempt from both steps.
            if (!sample.ByColor && snapped.Count > FloodKeptLimit)
            {
                var best = snapped.Min(item => item.Diff);
                snapped.RemoveAll(item => item.Diff > best + UniqueGap);
            }
            if (!sample.ByColor && snapped.Count > FloodKeptLimit)
                snapped = snapped.OrderBy(item => item.Diff).Take(FloodKeptLimit).ToList();

            if (!sample.ByColor && snapped.Count > 0)
            {
                // Wide samples (width at least 120) use a square icon box from their height
                // clamped to 16–48, so 200x30 → 30x30; others use their own size, at least 8
                // (40x20 → 40x20).
                var iconW = sample.Width >= 120 ? Math.Clamp(sample.Height, 16, 48) : Math.Max(8, sample.Width);
                var iconH = sample.Width >= 120 ? Math.Clamp(sample.Height, 16, 48) : Math.Max(8, sample.Height);
                for (var i = snapped.Count - 1; i >= 0; i--)
                {
                    // Walks backwards so RemoveAt does not shift unvisited items. If the recentred
                    // point would overlap an exclusion, the original point is kept. The hit is
                    // dropped only when the original overlaps too.
                    var center = SnapCenter(snapped[i], raw, mergeW, mergeH, excludes, iconW, iconH);
                    if (SiteRect.OverlapsPatch(excludes, center.X, center.Y, iconW, iconH))
                    {
                        if (SiteRect.OverlapsPatch(excludes, snapped[i].X, snapped[i].Y, iconW, iconH))
                            snapped.RemoveAt(i);
                        continue;
                    }
                    snapped[i] = center;
                }
            }

            all.AddRange(snapped);
        }

        hits.AddRange(all);
        // Orders by sample position, then X; unknown ids sort as 99. List.Sort is not stable, so
        // hits with equal order and X may come back in any order.
        hits.Sort((a, b) =>
        {
            var oa = order.GetValueOrDefault(a.SampleId, 99);
            var ob = order.GetValueOrDefault(b.SampleId, 99);
            if (oa != ob)
                return oa.CompareTo(ob);
            return a.X.CompareTo(b.X);
        });
        return hits;
    }

    /// <summary>
    /// Two hits overlap if either lies inside the other's dead zone; Inside treats dead sizes under
    /// 8 as 8.
    /// </summary>
    public static bool HitsOverlap(ObjectHit a, ObjectHit b) => Inside(a, a.DeadW, a.DeadH, b) || Inside(b, b.DeadW, b.DeadH, a);

    /// <summary>
    /// Strict half-box test on centre distance: a box of 20 accepts distances up to 9 in each axis,
    /// not 10.
    /// </summary>
    private static bool Inside(ObjectHit origin, int deadW, int deadH, ObjectHit other) =>
        Math.Abs(origin.X - other.X) < Math.Max(8, deadW) / 2.0 &&
        Math.Abs(origin.Y - other.Y) < Math.Max(8, deadH) / 2.0;

    /// <summary>
    /// Moves a hit to the score-weighted mean of raw hits inside its merge box, leaving out raw
    /// hits whose icon box touches an exclusion. Weight is 1/(1+diff): diff 0 counts 1 and diff 3
    /// counts 0.25. With no contributing hits, the seed is returned unchanged.
    /// </summary>
    private static ObjectHit SnapCenter(
        ObjectHit seed,
        List<ObjectHit> raw,
        int mergeW,
        int mergeH,
        IReadOnlyList<SiteRect>? excludes,
        int iconW,
        int iconH)
    {
        double wSum = 0;
        double wx = 0;
        double wy = 0;
        foreach (var item in raw)
        {
            if (!Inside(seed, mergeW, mergeH, item))
                continue;
            if (SiteRect.OverlapsPatch(excludes, item.X, item.Y, iconW, iconH))
                continue;
            var w = 1.0 / (1.0 + item.Diff);
            wx += item.X * w;
            wy += item.Y * w;
            wSum += w;
        }
        if (wSum < 1e-6)
            return seed;
        return seed with { X = (int)Math.Round(wx / wSum), Y = (int)Math.Round(wy / wSum) };
    }

    /// <summary>
    /// Scans one sample over a screen copy and returns hits below its threshold, in full-frame
    /// coordinates and in scan order. Returns an empty list at once for a template sample without
    /// template pixels.
    /// </summary>
    private static List<ObjectHit> CollectHits(
        ObjectSearchSample sample,
        int fullW,
        int fullH,
        byte[] screen,
        int sw,
        int sh,
        SiteRect? clip,
        IReadOnlyList<SiteRect>? excludes,
        bool[]? changeMask,
        bool ignorePale = false)
    {
        var raw = new List<ObjectHit>();
        // Patch size in copy pixels: a 48-wide sample on a 1920 frame scanned at 560 gives
        // 48·560/1920 = 14. It is kept between 3 and the copy size. Colour samples test single
        // pixels.
        var patchW = sample.ByColor
            ? 1
            : Math.Clamp((int)Math.Round(sample.Width * (double)sw / Math.Max(1, fullW)), 3, sw);
        var patchH = sample.ByColor
            ? 1
            : Math.Clamp((int)Math.Round(sample.Height * (double)sh / Math.Max(1, fullH)), 3, sh);
        // Clipping counts only for clips at least 8 pixels on a side, matching the clip tests
        // below.
        var step = SlideStep(sample.ByColor, patchW, patchH, clip is not null && clip.W >= 8 && clip.H >= 8);
        // Default dead zone is the larger of twice the size or the size plus 32: width 20 → 52,
        // and width 100 → 200.
        var deadW = sample.DeadW > 0 ? sample.DeadW : Math.Max(sample.Width * 2, sample.Width + 32);
        var deadH = sample.DeadH > 0 ? sample.DeadH : Math.Max(sample.Height * 2, sample.Height + 32);
        // Colour samples default to a tolerance of 24 (at least 1); template samples default to
        // MatchThreshold.
        var threshold = sample.ByColor
            ? Math.Max(1, sample.ColorTolerance > 0 ? sample.ColorTolerance : 24)
            : sample.ColorTolerance > 0 ? sample.ColorTolerance : MatchThreshold;

        var x0 = 0;
        var y0 = 0;
        var x1 = sw;
        var y1 = sh;
        // Maps the clip into copy pixels, rounding outward. It is then widened by half a patch so
        // patches straddling the clip edge are still scanned; Consider drops those that miss the
        // clip.
        if (clip is not null && clip.W >= 8 && clip.H >= 8)
        {
            x0 = Math.Clamp((int)Math.Floor(clip.X * (double)sw / Math.Max(1, fullW)), 0, sw);
            y0 = Math.Clamp((int)Math.Floor(clip.Y * (double)sh / Math.Max(1, fullH)), 0, sh);
            x1 = Math.Clamp((int)Math.Ceiling((clip.X + clip.W) * (double)sw / Math.Max(1, fullW)), 0, sw);
            y1 = Math.Clamp((int)Math.Ceiling((clip.Y + clip.H) * (double)sh / Math.Max(1, fullH)), 0, sh);
            x0 = Math.Clamp(x0 - patchW / 2, 0, sw);
            y0 = Math.Clamp(y0 - patchH / 2, 0, sh);
            x1 = Math.Clamp(x1 + patchW / 2, 0, sw);
            y1 = Math.Clamp(y1 + patchH / 2, 0, sh);
        }

        // Shape retry data exists only when both a mask and template pixels are present. shapeY is
        // a scratch buffer reused by every ShapePatch call.
        var tmplY = sample.Mask is { Length: > 0 } && sample.TemplateRgb is { Length: > 0 }
            ? Luma24(sample.TemplateRgb)
            : null;
        var tmplGrad = tmplY is not null ? Grad24(tmplY) : null;
        var shapeY = tmplY is not null ? new float[TemplateMatcher.Size * TemplateMatcher.Size] : null;
        var aborted = false;

        // Records a candidate if it passes the threshold, overlaps the clip in full-frame terms
        // and its centre box avoids exclusions. Once RawFloodAbort is reached, both scan loops
        // stop.
        void Consider(int x, int y, double diff)
        {
            if (diff > threshold)
                return;
            // Integer maps back to full frame: x=100, patch 14, sw 560, fullW 1920 → 107·1920/560
            // = 366.
            var cx = (x + patchW / 2) * fullW / Math.Max(1, sw);
            var cy = (y + patchH / 2) * fullH / Math.Max(1, sh);
            var px = x * fullW / Math.Max(1, sw);
            var py = y * fullH / Math.Max(1, sh);
            var pw = Math.Max(1, patchW * fullW / Math.Max(1, sw));
            var ph = Math.Max(1, patchH * fullH / Math.Max(1, sh));
            if (clip is not null && clip.W >= 8 && clip.H >= 8 &&
                !clip.Intersects(new SiteRect { X = px, Y = py, W = pw, H = ph }))
                return;
            // Wide samples test exclusions with the same square icon box as FindHits; others use
            // the scaled patch size.
            var iconW = sample.Width >= 120 ? Math.Clamp(sample.Height, 16, 48) : pw;
            var iconH = sample.Width >= 120 ? Math.Clamp(sample.Height, 16, 48) : ph;
            if (SiteRect.OverlapsPatch(excludes, cx, cy, iconW, iconH))
                return;
            raw.Add(new ObjectHit(sample.Id, sample.Id, cx, cy, diff, deadW, deadH));
            if (raw.Count >= RawFloodAbort)
                aborted = true;
        }

        // The outer loop checks the abort flag; the inner loop breaks right after Consider sets
        // it.
        for (var y = y0; y + patchH <= y1 && !aborted; y += step)
        {
            for (var x = x0; x + patchW <= x1; x += step)
            {
                if (changeMask is not null && !PatchChanged(changeMask, sw, sh, x, y, patchW, patchH))
                    continue;
                double diff;
                if (sample.ByColor)
                {
                    var (r, g, b) = RgbAt(screen, sw, sh, x, y);
                    diff = ignorePale && TemplateMatcher.IsPaleRgb((byte)r, (byte)g, (byte)b)
                        ? 255
                        : Math.Max(
                            Math.Abs(r - sample.ColorR),
                            Math.Max(Math.Abs(g - sample.ColorG), Math.Abs(b - sample.ColorB)));
                }
                else
                {
                    // This check runs before any template Consider call, so the list returned here
                    // is always empty.
                    if (sample.TemplateRgb is not { Length: > 0 })
                        return raw;
                    if (!PassesColorHint(sample, screen, sw, sh, x, y, patchW, patchH))
                        continue;
                    var gw = sample.GridW > 0 ? sample.GridW : TemplateMatcher.Size;
                    var gh = sample.GridH > 0 ? sample.GridH : TemplateMatcher.Size;
                    diff = MaePatch(screen, sw, sh, x, y, patchW, patchH, sample.TemplateRgb, sample.Mask, gw, gh, ignorePale);
                }
                Consider(x, y, diff);
                if (aborted)
                    break;
            }
        }

        // Shape retry runs only when the colour pass found nothing and the sample uses the default
        // grid, because ShapePatch works on a TemplateMatcher.Size grid.
        var canRetryShape = (sample.GridW <= 0 || sample.GridW == TemplateMatcher.Size) &&
            (sample.GridH <= 0 || sample.GridH == TemplateMatcher.Size);
        if (raw.Count == 0 && canRetryShape && tmplY is not null && tmplGrad is not null && shapeY is not null &&
            sample.Mask is { } shapeMask)
        {
            // The retry uses a step of at least 2, even for clipped small patches.
            var stepFine = Math.Max(step, 2);
            for (var y = y0; y + patchH <= y1 && !aborted; y += stepFine)
            {
                for (var x = x0; x + patchW <= x1; x += stepFine)
                {
                    if (changeMask is not null && !PatchChanged(changeMask, sw, sh, x, y, patchW, patchH))
                        continue;
                    if (!PassesColorHint(sample, screen, sw, sh, x, y, patchW, patchH))
                        continue;
                    var diff = ShapePatch(screen, sw, sh, x, y, patchW, patchH, tmplY, tmplGrad, shapeMask, shapeY, ignorePale);
                    Consider(x, y, diff);
                    if (aborted)
                        break;
                }
            }
        }

        return raw;
    }

    private static bool PointInAny(IReadOnlyList<SiteRect>? rects, int x, int y)
    {
        if (rects is null || rects.Count == 0)
            return false;
        foreach (var rect in rects)
        {
            if (rect.Contains(x, y))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Marks a pixel as changed when its largest channel difference from the reference exceeds the
    /// threshold. Pale live pixels stay unmarked when ignorePale is set. Only the overlapping
    /// length of the two buffers is compared.
    /// </summary>
    private static bool[] BuildChangeMask(byte[] live, byte[] empty, int w, int h, int threshold, bool ignorePale = false)
    {
        var mask = new bool[w * h];
        var n = Math.Min(live.Length, empty.Length) / 3;
        n = Math.Min(n, mask.Length);
        for (var i = 0; i < n; i++)
        {
            var p = i * 3;
            if (ignorePale && TemplateMatcher.IsPaleRgb(live[p], live[p + 1], live[p + 2]))
                continue;
            var d = Math.Max(
                Math.Abs(live[p] - empty[p]),
                Math.Max(Math.Abs(live[p + 1] - empty[p + 1]), Math.Abs(live[p + 2] - empty[p + 2])));
            mask[i] = d > threshold;
        }
        return mask;
    }

    /// <summary>
    /// Share of marked pixels as a rounded whole percent; an empty mask gives 0.
    /// </summary>
    private static int ChangeMaskPercent(bool[] mask)
    {
        if (mask.Length == 0)
            return 0;
        var n = 0;
        foreach (var c in mask)
        {
            if (c)
                n++;
        }
        return (int)Math.Round(100.0 * n / mask.Length);
    }

    /// <summary>
    /// A mask smaller than the copy counts every patch as changed. Otherwise the centre pixel is
    /// checked first, then a 4x4 lattice at 0, 1/3, 2/3 and all of the patch size (the last lattice
    /// point sits at the patch's far edge, capped to the image).
    /// </summary>
    private static bool PatchChanged(bool[] mask, int sw, int sh, int x, int y, int pw, int ph)
    {
        if (mask.Length < sw * sh)
            return true;
        var cx = Math.Clamp(x + pw / 2, 0, sw - 1);
        var cy = Math.Clamp(y + ph / 2, 0, sh - 1);
        if (mask[cy * sw + cx])
            return true;
        var sample = 0;
        var hit = 0;
        for (var gy = 0; gy < 4; gy++)
        {
            for (var gx = 0; gx < 4; gx++)
            {
                var sx = Math.Clamp(x + gx * Math.Max(1, pw) / 3, 0, sw - 1);
                var sy = Math.Clamp(y + gy * Math.Max(1, ph) / 3, 0, sh - 1);
                sample++;
                if (mask[sy * sw + sx])
                    hit++;
            }
        }
        // Needs at least a fifth of the 16 lattice points: 4 hits gives 20 ≥ 16 and passes, while
        // 3 gives 15 and fails.
        return sample > 0 && hit * 5 >= sample;
    }

    /// <summary>
    /// Samples with ColorHint 0 or below skip this test. Otherwise, one pixel at the hint point is
    /// checked with ColorHintMatch against the sample colour.
    /// </summary>
    private static bool PassesColorHint(ObjectSearchSample sample, byte[] screen, int sw, int sh, int x, int y, int patchW, int patchH)
    {
        if (sample.ColorHint <= 0)
            return true;
        int hx;
        int hy;
        // A negative hint coordinate means the patch centre. Otherwise the hint is given in sample
        // pixels and scaled to patch size.
        if (sample.ColorHintX < 0 || sample.ColorHintY < 0)
        {
            hx = x + patchW / 2;
            hy = y + patchH / 2;
        }
        else
        {
            hx = x + (int)Math.Round(sample.ColorHintX * (double)patchW / Math.Max(1, sample.Width));
            hy = y + (int)Math.Round(sample.ColorHintY * (double)patchH / Math.Max(1, sample.Height));
        }

        var (r, g, b) = RgbAt(screen, sw, sh, hx, hy);
        return ColorHintMatch.Passes(sample.ColorR, sample.ColorG, sample.ColorB, r, g, b, sample.ColorHint);
    }

    /// <summary>
    /// Pixels outside the copy read as black; the unsigned casts also catch negative coordinates.
    /// </summary>
    private static (int r, int g, int b) RgbAt(byte[] screen, int sw, int sh, int x, int y)
    {
        if ((uint)x >= (uint)sw || (uint)y >= (uint)sh)
            return (0, 0, 0);
        var i = (y * sw + x) * 3;
        return (screen[i], screen[i + 1], screen[i + 2]);
    }

    /// <summary>
    /// Weighted mean absolute channel error between a patch and a tw×th template (packed RGB,
    /// row-major), per channel on a 0–255 scale. The patch is sampled by nearest neighbour, and 255
    /// means too little support to judge.
    /// </summary>
    private static double MaePatch(byte[] screen, int sw, int sh, int x, int y, int pw, int ph, byte[] tmpl, byte[] mask, int tw, int th, bool ignorePale = false)
    {
        if (tw <= 0)
            tw = TemplateMatcher.Size;
        if (th <= 0)
            th = TemplateMatcher.Size;
        x = Math.Clamp(x, 0, Math.Max(0, sw - pw));
        y = Math.Clamp(y, 0, Math.Max(0, sh - ph));
        double scoreSum = 0;
        double weightSum = 0;
        double iconScore = 0;
        double iconWeight = 0;
        double textScore = 0;
        double textWeight = 0;
        var wideRow = TemplateMatcher.IsWideRowGrid(tw, th);
        var iconCols = wideRow ? TemplateMatcher.WideRowIconColumns(tw) : tw;
        // The mask is used only if it covers the whole grid; cells below 128 are skipped.
        var useMask = mask is { Length: > 0 } && mask.Length >= tw * th;
        double luma = 0;
        var nMaskLuma = 0;
        // First pass: mean template luma over masked, non-pale cells. DistinctPixelWeight uses it
        // to weight each cell by its luma against this mean.
        for (var ty = 0; ty < th; ty++)
        {
            var trow = ty * tw * 3;
            for (var tx = 0; tx < tw; tx++)
            {
                if (useMask && mask![ty * tw + tx] < 128)
                    continue;
                var ti = trow + tx * 3;
                if (ti + 2 >= tmpl.Length)
                    continue;
                if (ignorePale && TemplateMatcher.IsPaleRgb(tmpl[ti], tmpl[ti + 1], tmpl[ti + 2]))
                    continue;
                luma += 0.299 * tmpl[ti] + 0.587 * tmpl[ti + 1] + 0.114 * tmpl[ti + 2];
                nMaskLuma++;
            }
        }
        if (nMaskLuma > 0)
            luma /= nMaskLuma;
        // Second pass: each grid cell reads the nearest patch pixel. Pale cells on either side are
        // skipped when ignorePale is set.
        for (var ty = 0; ty < th; ty++)
        {
            var py = y + ty * ph / th;
            if ((uint)py >= (uint)sh)
                continue;
            var srow = py * sw;
            var trow = ty * tw * 3;
            for (var tx = 0; tx < tw; tx++)
            {
                if (useMask && mask![ty * tw + tx] < 128)
                    continue;
                var px = x + tx * pw / tw;
                if ((uint)px >= (uint)sw)
                    continue;
                var si = (srow + px) * 3;
                var ti = trow + tx * 3;
                if (ti + 2 >= tmpl.Length || si + 2 >= screen.Length)
                    continue;
                if (ignorePale &&
                    (TemplateMatcher.IsPaleRgb(screen[si], screen[si + 1], screen[si + 2]) ||
                     TemplateMatcher.IsPaleRgb(tmpl[ti], tmpl[ti + 1], tmpl[ti + 2])))
                    continue;
                var dr = Math.Abs(screen[si] - tmpl[ti]);
                var dg = Math.Abs(screen[si + 1] - tmpl[ti + 1]);
                var db = Math.Abs(screen[si + 2] - tmpl[ti + 2]);
                var lum = 0.299 * tmpl[ti] + 0.587 * tmpl[ti + 1] + 0.114 * tmpl[ti + 2];
                var wp = TemplateMatcher.DistinctPixelWeight(lum, luma);
                var score = (dr + dg + db) * wp;
                if (wideRow)
                {
                    if (tx < iconCols)
                    {
                        iconScore += score;
                        iconWeight += wp;
                    }
                    else
                    {
                        textScore += score;
                        textWeight += wp;
                    }
                }
                else
                {
                    scoreSum += score;
                    weightSum += wp;
                }
            }
        }
        // Wide-row grids score icon columns and text columns separately; each needs a weight of 8
        // before CombineWideRowMae merges them.
        if (wideRow)
        {
            var iconMae = iconWeight < 8.0 ? 255.0 : iconScore / (iconWeight * 3.0);
            var textMae = textWeight < 8.0 ? 255.0 : textScore / (textWeight * 3.0);
            return TemplateMatcher.CombineWideRowMae(iconMae, iconWeight, textMae, textWeight);
        }
        // Sum of abs(dr)+abs(dg)+abs(db) over three times the weight gives a per-channel average;
        // under 16 total weight returns 255.
        return weightSum < 16.0 ? 255.0 : scoreSum / (weightSum * 3.0);
    }

    /// <summary>
    /// Luma shape score on a TemplateMatcher.Size square grid, used when colour matching finds
    /// nothing. It returns the lower of a gradient score and a correlation score, so either cue
    /// alone can make a match.
    /// </summary>
    private static double ShapePatch(byte[] screen, int sw, int sh, int x, int y, int pw, int ph, float[] tmplY, float[] tmplG, byte[] mask, float[] screenY, bool ignorePale = false)
    {
        var grid = TemplateMatcher.Size;
        var cells = grid * grid;
        x = Math.Clamp(x, 0, Math.Max(0, sw - pw));
        y = Math.Clamp(y, 0, Math.Max(0, sh - ph));
        Array.Clear(screenY, 0, cells);
        // Pale screen cells are flagged and skipped. Their screenY stays 0 after the clear, which
        // gradient neighbours may read.
        var pale = ignorePale ? new bool[cells] : null;
        for (var ty = 0; ty < grid; ty++)
        {
            var py = y + ty * ph / grid;
            if ((uint)py >= (uint)sh)
                continue;
            var row = py * sw;
            for (var tx = 0; tx < grid; tx++)
            {
                var px = x + tx * pw / grid;
                if ((uint)px >= (uint)sw)
                    continue;
                var i = (row + px) * 3;
                var cell = ty * grid + tx;
                if (ignorePale && TemplateMatcher.IsPaleRgb(screen[i], screen[i + 1], screen[i + 2]))
                {
                    pale![cell] = true;
                    continue;
                }
                screenY[cell] = 0.299f * screen[i] + 0.587f * screen[i + 1] + 0.114f * screen[i + 2];
            }
        }

        double meanS = 0;
        double meanT = 0;
        var n = 0;
        // Means are taken over masked, non-pale cells; fewer than 16 such cells gives 255.
        for (var i = 0; i < cells && i < mask.Length; i++)
        {
            if (pale is not null && pale[i])
                continue;
            if (mask[i] < 128)
                continue;
            meanS += screenY[i];
            meanT += tmplY[i];
            n++;
        }
        if (n < 16)
            return 255.0;
        meanS /= n;
        meanT /= n;

        double dot = 0;
        double ss = 0;
        double tt = 0;
        double gs = 0;
        int gn = 0;
        for (var ty = 0; ty < grid; ty++)
        {
            for (var tx = 0; tx < grid; tx++)
            {
                var i = ty * grid + tx;
                if (pale is not null && pale[i])
                    continue;
                if (i >= mask.Length || mask[i] < 128)
                    continue;
                var ds = screenY[i] - meanS;
                var dt = tmplY[i] - meanT;
                dot += ds * dt;
                ss += ds * ds;
                tt += dt * dt;
                // Gradients are compared only where right and lower neighbours exist, matching the
                // cells that Grad24 fills.
                if (ty + 1 < grid && tx + 1 < grid)
                {
                    var g = Math.Abs(screenY[i] - screenY[i + 1]) + Math.Abs(screenY[i] - screenY[i + grid]);
                    gs += Math.Abs(g - tmplG[i]);
                    gn++;
                }
            }
        }

        // Mean absolute gradient difference halved, capped at 255; fewer than 8 cells gives 255.
        var gradScore = gn < 8 ? 255.0 : Math.Min(255.0, gs / (gn * 2.0));
        var denom = Math.Sqrt(ss * tt);
        // Pearson correlation r mapped to (1−r)·90: r=1 → 0, r=0.8 → 18 and r=0 → 90. A near-flat
        // patch or template (denominator under 8) gives 255.
        var shapeScore = denom < 8.0 ? 255.0 : Math.Min(255.0, (1.0 - Math.Clamp(dot / denom, -1.0, 1.0)) * 90.0);
        return Math.Min(gradScore, shapeScore);
    }

    /// <summary>
    /// Luma of the template on the TemplateMatcher.Size grid; if the RGB buffer is short, the
    /// remaining cells stay 0.
    /// </summary>
    private static float[] Luma24(byte[] rgb)
    {
        var g = TemplateMatcher.Size;
        var cells = g * g;
        var y = new float[cells];
        for (var i = 0; i < cells; i++)
        {
            var j = i * 3;
            if (j + 2 >= rgb.Length)
                break;
            y[i] = 0.299f * rgb[j] + 0.587f * rgb[j + 1] + 0.114f * rgb[j + 2];
        }
        return y;
    }

    /// <summary>
    /// Per-cell sum of absolute luma differences to the right and lower neighbours; the last row
    /// and column stay 0.
    /// </summary>
    private static float[] Grad24(float[] y)
    {
        var g = TemplateMatcher.Size;
        var grad = new float[g * g];
        for (var ty = 0; ty < g - 1; ty++)
        {
            for (var tx = 0; tx < g - 1; tx++)
            {
                var i = ty * g + tx;
                grad[i] = Math.Abs(y[i] - y[i + 1]) + Math.Abs(y[i] - y[i + g]);
            }
        }
        return grad;
    }
}
