/// <summary>
/// Kind of device element an SDL event changes.
/// </summary>
internal enum ElementType
{
    Button,
    Axis,
    Hat,
    Ball,
}
