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
        var changed = _editLock != control;
        _editLock = control;
        Update(changed);
    }

    public void ClearEditLock(object control)
    {
        var changed = _editLock == control;
        if (changed) _editLock = null;
        Update(changed);
    }

    public void SetSearchLock(object control)
    {
        if (!_registered.Contains(control)) return;
        var changed = _searchLock != control;
        _searchLock = control;
        Update(changed);
    }

    public void ClearSearchLock(object control)
    {
        var changed = _searchLock == control;
        if (changed) _searchLock = null;
        Update(changed);
    }

    public void ClearSearchLockOnBackgroundTap()
    {
        var changed = _searchLock is not null;
        _searchLock = null;
        Update(changed);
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

    // A lock that changes is announced even when the spotlit control stays: its holder repaints its focus state.
    private void Update(bool lockChanged = false) => Change(_searchLock ?? _editLock ?? _hovered.LastOrDefault(), lockChanged);

    private void Change(object? active, bool announce = false)
    {
        if (ReferenceEquals(active, Active) && !announce) return;
        Active = active;
        ActiveControlChanged?.Invoke(active);
    }
}
