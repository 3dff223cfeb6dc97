/*
 * Identifies whether a migration failed while writing to the primary target or to the legacy one.
 */
namespace Cyriren.SearchEngine.EngineMigraion
{
    public enum MigrationFailureStage
    {
        PrimaryWrite,
        LegacyWrite
    }
}
