/*
 * Two value-equal records, each pairing an image length with a layout.
 */
namespace NorreZa.Core;

public sealed record GalvirenGptFactoryImage(long ImageLength, GalvirenGptAbLayout Layout);

public sealed record GalvirenGptSingleSystemFactoryImage(long ImageLength, GalvirenGptSingleSystemLayout Layout);
