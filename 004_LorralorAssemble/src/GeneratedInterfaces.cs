/// <summary>
/// Item sources hand out cursors that step forward, rewind and return untyped items.
/// </summary>
internal interface IItemSource
{
    IItemCursor GetCursor();
}

internal interface IItemCursor
{
    bool MoveNext();

    object Current();

    void Reset();
}

internal interface IReleasable
{
    void Release();
}
