/*
 * A command-line example that reads one raw disk image with the NorreZa.Core inspectors and prints
 * the result. It exits with 2 on a wrong argument count and 1 when the library throws
 * InvalidDataException or IOException. It exits with 0 after printing. Other exceptions are not
 * caught.
 */
using NorreZa.Core;

// Prints the Galviren GPT layout of a raw disk image and the screenshots on its GALVIREN_DATA
// partition, or the library's message when the image is refused.
if (args.Length != 1)
{
    Console.Error.WriteLine("Használat: NorreZa.Inspect <nyers lemezkép>");
    return 2;
}

try
{
    using var disk = File.OpenRead(args[0]);
    // The single-system check picks which inspector and which set of partitions is printed; the
    // same open stream serves both branches.
    if (GptFactoryImageInspector.IsSingleSystemFactory(disk))
    {
        var layout = GptFactoryImageInspector.InspectSingleSystem(disk).Layout;
        Console.WriteLine("Kiosztás: single-system");
        Print(layout.BiosBoot, layout.Boot, layout.System, layout.Data, layout.Provision);
    }
    else
    {
        var layout = GptFactoryImageInspector.Inspect(disk).Layout;
        Console.WriteLine("Kiosztás: A/B");
        Print(layout.BiosBoot, layout.Boot, layout.SystemA, layout.SystemB, layout.Data, layout.Provision);
    }

    // Screenshots are listed for either layout, using the whole file length as the disk size.
    var screenshots = GalvirenScreenshotArchiveReader.List(disk, disk.Length);
    Console.WriteLine($"Képernyőképek: {screenshots.Count}");
    foreach (var screenshot in screenshots)
        Console.WriteLine($"  {screenshot.ModifiedAtUtc:yyyy-MM-dd HH:mm:ss}  {screenshot.Length,10} bájt  {screenshot.FileName}");
    return 0;
}
catch (Exception exception) when (exception is InvalidDataException or IOException)
{
    Console.Error.WriteLine(exception.Message);
    return 1;
}

// Prints each partition's name, byte offset and byte length in aligned columns.
static void Print(params GptPartitionEntry[] partitions)
{
    foreach (var partition in partitions)
        Console.WriteLine($"  {partition.Name,-20} {partition.OffsetBytes,12} + {partition.LengthBytes,10} bájt");
}
