/*
 * A named, labelled test value that GetValue returns as a string, tagged with one of six
 * UvtResultType kinds.
 */
namespace Intel.PVT.ApplicationModel.TestResults
{
    public interface IUvtTestData
    {
        string Name { get; }
        string Label { get; }
        UvtResultType Type { get; }

        string GetValue();
    }

    public enum UvtResultType
    {
        String,
        Boolean,
        Int64,
        Uint64,
        Double,
        DateTime
    }
}
