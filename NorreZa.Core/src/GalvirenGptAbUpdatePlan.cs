/*
 * Builds an A/B update plan from a checked layout and the current slot, and describes the result
 * of writing one slot.
 */
namespace NorreZa.Core;

public sealed record GalvirenGptAbUpdatePlan(
    GalvirenSystemSlot ActiveSlot,
    GalvirenSystemSlot TargetSlot,
    GptPartitionEntry TargetPartition,
    string NextBootEntry)
{
    public static GalvirenGptAbUpdatePlan Create(GalvirenGptAbLayout layout, GalvirenSystemSlot activeSlot)
    {
        // With B active, the target is A, TargetPartition is SystemA and NextBootEntry is
        // "galviren-a". Any non-A slot targets A.
        var target = activeSlot == GalvirenSystemSlot.A ? GalvirenSystemSlot.B : GalvirenSystemSlot.A;
        return new GalvirenGptAbUpdatePlan(activeSlot, target, layout.InactiveSystem(activeSlot), layout.GrubEntryFor(target));
    }
}

public sealed record GalvirenGptAbSlotWriteResult(
    GalvirenSystemSlot PreviousActiveSlot,
    GalvirenSystemSlot WrittenSlot,
    long BytesWritten,
    string Sha256,
    string NextBootEntry);
