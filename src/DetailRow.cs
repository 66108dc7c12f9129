/*
 * Immutable label and value pair for one certificate detail row.
 */
namespace zSslBindingsEditor;

public class DetailRow
{
    public DetailRow(string label, string value)
    {
        Label = label;
        Value = value;
    }

    public string Label { get; }
    public string Value { get; }
}
