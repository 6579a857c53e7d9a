/*
 * Measurement systems, metric or US; Metric is the zero default.
 */
namespace MiteVia
{
    public enum Units
    {
        Metric,
        US
    }
}
