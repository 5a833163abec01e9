/*
 * Computes where a step's swipe starts and ends and builds a readable label for it. Resolve picks
 * the start point, falling back to the screen center when UseScreenCenter is set or either
 * coordinate is negative, and passes it to ResolveFrom. ResolveFrom draws the distance and
 * direction and clamps the end point to the screen. Describe repeats the same start and distance
 * fallbacks, so the label matches what is played, but it shows a Random direction as is instead of
 * drawing one.
 */
using System;

namespace EvvoVio.Core;

/// <summary>
/// Расчёт и описание свайпа шага.
/// </summary>
public static class DragStroke
{
    public static (int fromX, int fromY, int toX, int toY, int distancePx, DragDirection direction) Resolve(
        ScenarioStep step, int screenWidth, int screenHeight)
    {
        int startX, startY;
        if (step.UseScreenCenter || step.X < 0 || step.Y < 0)
        {
            // Math.Max keeps the center at 0 or above for a zero or negative screen size. For
            // example, 1080×1920 gives (540, 960).
            startX = Math.Max(0, screenWidth / 2);
            startY = Math.Max(0, screenHeight / 2);
        }
        else
        {
            startX = step.X;
            startY = step.Y;
        }

        return ResolveFrom(step, screenWidth, screenHeight, startX, startY);
    }

    /// <summary>Тот же штрих из заранее выбранной точки.</summary>
    public static (int fromX, int fromY, int toX, int toY, int distancePx, DragDirection direction) ResolveFrom(
        ScenarioStep step, int screenWidth, int screenHeight, int fromX, int fromY)
    {
        // Диапазон дистанции и случайное направление выбираются ТОЛЬКО здесь, в самый момент воспроизведения.
        var minDistance = step.DragDistanceMinPx > 0 ? step.DragDistanceMinPx : Math.Max(1, step.DragDistancePx);
        // An unset bound (0 or below) falls back to DragDistancePx, and is never less than 1. With
        // all three fields at 0, both bounds become 1.
        var maxDistance = step.DragDistanceMaxPx > 0 ? step.DragDistanceMaxPx : Math.Max(1, step.DragDistancePx);
        // Random.Next throws when its lower bound exceeds the upper, so bounds given in reverse
        // are swapped first.
        if (minDistance > maxDistance) (minDistance, maxDistance) = (maxDistance, minDistance);
        // Next's upper bound is exclusive, so the +1 makes max reachable. A 100–200 range yields
        // any value from 100 to 200.
        var distancePx = minDistance == maxDistance
            ? minDistance
            : System.Random.Shared.Next(minDistance, maxDistance + 1);

        // The draw from 0 to 3 is cast straight to DragDirection. Any resulting value other than
        // Up, Left or Right falls to the default case and moves down.
        var direction = step.DragDirection == DragDirection.Random
            ? (DragDirection)System.Random.Shared.Next(4)
            : step.DragDirection;

        var toX = fromX;
        var toY = fromY;
        switch (direction)
        {
            case DragDirection.Up:
                toY = fromY - distancePx;
                break;
            case DragDirection.Left:
                toX = fromX - distancePx;
                break;
            case DragDirection.Right:
                toX = fromX + distancePx;
                break;
            default:
                toY = fromY + distancePx;
                break;
        }

        // Only the end point is clamped, and distancePx stays the drawn value. Starting at y 1800
        // on a 1920-high screen with a 300 px swipe down gives toY 1919, while 300 is still
        // returned.
        var maxX = Math.Max(0, screenWidth - 1);
        var maxY = Math.Max(0, screenHeight - 1);
        toX = Math.Clamp(toX, 0, maxX);
        toY = Math.Clamp(toY, 0, maxY);
        return (fromX, fromY, toX, toY, distancePx, direction);
    }

    public static string Describe(ScenarioStep step)
    {
        // The same fallback as Resolve, so the label names the played start point.
        var place = step.UseScreenCenter || step.X < 0 || step.Y < 0 ? "центр" : $"({step.X}, {step.Y})";
        var dir = step.DragDirection switch
        {
            DragDirection.Up => "вверх",
            DragDirection.Left => "влево",
            DragDirection.Right => "вправо",
            DragDirection.Random => "случайно",
            _ => "вниз"
        };
        // Uses the same fallback and swap as ResolveFrom, so the shown range is the one that is
        // drawn from. A 100–100 range prints "100px", and 100–200 prints "100–200px".
        var min = step.DragDistanceMinPx > 0 ? step.DragDistanceMinPx : Math.Max(1, step.DragDistancePx);
        var max = step.DragDistanceMaxPx > 0 ? step.DragDistanceMaxPx : Math.Max(1, step.DragDistancePx);
        if (min > max) (min, max) = (max, min);
        var distance = min == max ? $"{min}px" : $"{min}–{max}px";
        return $"Свайп  {dir} {distance} от {place}";
    }

    public static string DirectionLabel(DragDirection direction) => direction switch
    {
        DragDirection.Up => "вверх",
        DragDirection.Left => "влево",
        DragDirection.Right => "вправо",
        DragDirection.Random => "случайно",
        _ => "вниз"
    };
}
