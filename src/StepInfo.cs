/// <summary>
/// Holds one step's id, text and size, together with the StepRow that shows it.
/// </summary>
internal class StepInfo
{
    public string Id, Text;
    public double SizeMB;
    public StepRow Row;
}
