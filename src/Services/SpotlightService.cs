namespace Ralmefen.Configuration.Editor.Controls.Services;

/// <summary>
/// Decides which registered control is spotlit. A search lock holds the spotlight on its control until
/// that control clears it or the person taps the background; an edit lock holds it while the control has
/// keyboard focus; otherwise the spotlight follows the pointer (the innermost hovered control), or none.
/// </summary>
public sealed class SpotlightService
{
    public static SpotlightService Instance { get; } = new();

    private readonly HashSet<object> _registered = [];
    private readonly List<object> _hovered = [];
    private object? _editLock;
    private object? _searchLock;
    private (object?, object?) _announcedLocks;

    public object? Active { get; private set; }

    public event Action<object?>? ActiveControlChanged;

    public void Register(object control) => _registered.Add(control);

    public void Unregister(object control)
    {
        _registered.Remove(control);
        _hovered.RemoveAll(c => c == control);
        if (_editLock == control) _editLock = null;
        if (_searchLock == control) _searchLock = null;
        Update();
    }

    // Pointer entered one of the control's parts: it stays hovered until each part is left; the innermost (latest) wins.
    public void SetActive(object control)
    {
        if (!_registered.Contains(control)) return;
        _hovered.Add(control);
        Update();
    }

    public void ClearActive(object control)
    {
        _hovered.Remove(control);
        Update();
    }

    public void SetEditLock(object control)
    {
        if (!_registered.Contains(control)) return;
        _editLock = control;
        Update();
    }

    public void ClearEditLock(object control)
    {
        if (_editLock == control) _editLock = null;
        Update();
    }

    public void SetSearchLock(object control)
    {
        if (!_registered.Contains(control)) return;
        _searchLock = control;
        Update();
    }

    public void ClearSearchLock(object control)
    {
        if (_searchLock == control) _searchLock = null;
        Update();
    }

    public void ClearSearchLockOnBackgroundTap()
    {
        _searchLock = null;
        Update();
    }

    // A tap spotlights the tapped control at once; the locks stay as they are.
    public void NotifyControlTap(object control)
    {
        if (_registered.Contains(control)) Change(control);
    }

    public static bool IsDescendantOf(object active, Element ancestor)
    {
        for (var e = (active as Element)?.Parent; e is not null; e = e.Parent)
            if (ReferenceEquals(e, ancestor)) return true;
        return false;
    }

    // A lock that changed is announced even when the spotlit control stays: its holder repaints its focus state.
    private void Update()
    {
        var lockChanged = _announcedLocks != (_searchLock, _editLock);
        _announcedLocks = (_searchLock, _editLock);
        Change(_searchLock ?? _editLock ?? _hovered.LastOrDefault(), lockChanged);
    }

    private void Change(object? active, bool announce = false)
    {
        if (ReferenceEquals(active, Active) && !announce) return;
        Active = active;
        ActiveControlChanged?.Invoke(active);
    }
}
