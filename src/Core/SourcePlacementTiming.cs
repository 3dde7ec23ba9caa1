/*
 * Placement timing constants: first and repeat intervals both 0.005 seconds, with a table package
 * path and hash string.
 */
namespace PeakFortnite.Core;

public static class SourcePlacementTiming
{
    public const double FirstIntervalSeconds = 0.005;
    public const double RepeatIntervalSeconds = 0.005;
    public const string TablePackage = "/Game/Athena/Balance/DataTables/AthenaGameData";
    public const string TableSha256 = "817243EA2ED27EF8A06DCA4CF960F5E0179DE4A0435613DBEBDCB9F2DA19A7FD";
}
