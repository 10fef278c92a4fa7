/// <summary>
/// Abstract subclass of FieldData that adds no members; MultifieldData derives from it.
/// </summary>
public abstract class LevelData : FieldData
{
}
