/*
 * Immutable value record for one search hit, holding its sample, X/Y position, Diff score and
 * DeadW/DeadH.
 */
namespace EvvoVio.Core;

public readonly record struct ObjectHit(
    string SampleId,
    string SampleName,
    int X,
    int Y,
    double Diff,
    int DeadW,
    int DeadH);
