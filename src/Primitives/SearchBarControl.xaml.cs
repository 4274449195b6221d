namespace Ralmefen.Configuration.Editor.Controls.Primitives;

using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;

public partial class SearchBarControl : ContentView
{
	public static readonly BindableProperty PlaceholderProperty =
		BindableProperty.Create(
			nameof(Placeholder),
			typeof(string),
			typeof(SearchBarControl),
			defaultValue: null,
			defaultBindingMode: BindingMode.OneWay);

	public string? Placeholder
	{
		get => (string?)GetValue(PlaceholderProperty);
		set => SetValue(PlaceholderProperty, value);
	}

	public static readonly BindableProperty TextProperty =
		BindableProperty.Create(
			nameof(Text),
			typeof(string),
			typeof(SearchBarControl),
			defaultValue: string.Empty,
			defaultBindingMode: BindingMode.TwoWay,
			propertyChanged: static (b, _, n) => {
				SearchBarControl self = (SearchBarControl)b;
				// Null is stored as an empty string so the Entry never receives null. The Text
				// getter applies the same rule.
				string text = (string?)n ?? string.Empty;
				// Setting the Entry raises its TextChanged, which calls SetValue(TextProperty)
				// again. This equality check and the one in OnEntryTextChanged stop that round
				// trip from looping.
				if (self._entry.Text != text) {
					self._entry.Text = text;
				}
			});

	public string Text
	{
		get => (string)(GetValue(TextProperty) ?? string.Empty);
		set => SetValue(TextProperty, value);
	}

	public static readonly BindableProperty FontSizeProperty =
		BindableProperty.Create(
			nameof(FontSize),
			typeof(double),
			typeof(SearchBarControl),
			defaultValue: 13.0,
			defaultBindingMode: BindingMode.OneWay,
			propertyChanged: static (b, _, n) => {
				SearchBarControl self = (SearchBarControl)b;
				// The icons share the Entry's font size so the icon columns scale with the text.
				// propertyChanged does not run for the default, so the children keep their own
				// initial sizes until this property is set.
				self._entry.FontSize = (double)n;
				self._leftIcon.FontSize = (double)n;
				self._rightIcon.FontSize = (double)n;
			});

	public double FontSize
	{
		get => (double)GetValue(FontSizeProperty);
		set => SetValue(FontSizeProperty, value);
	}

	public static readonly BindableProperty ClearButtonVisibilityProperty =
		BindableProperty.Create(
			nameof(ClearButtonVisibility),
			typeof(ClearButtonVisibility),
			typeof(SearchBarControl),
			defaultValue: ClearButtonVisibility.Never,
			defaultBindingMode: BindingMode.OneWay,
			propertyChanged: (b, _, n) =>
				((SearchBarControl)b)._entry.ClearButtonVisibility = (ClearButtonVisibility)n);

	public ClearButtonVisibility ClearButtonVisibility
	{
		get => (ClearButtonVisibility)GetValue(ClearButtonVisibilityProperty);
		set => SetValue(ClearButtonVisibilityProperty, value);
	}

	/// <summary>
	/// Gets or sets the corner radius applied to the outer container border.
	/// </summary>
	public static readonly BindableProperty CornerRadiusProperty =
		BindableProperty.Create(
			nameof(CornerRadius),
			typeof(double),
			typeof(SearchBarControl),
			defaultValue: 6.0,
			defaultBindingMode: BindingMode.OneWay,
			propertyChanged: (b, _, n) => {
				// The same radius is applied to all four corners.
				CornerRadius cr = new((double)n);
				((SearchBarControl)b)._border.StrokeShape = new RoundRectangle { CornerRadius = cr };
			});

	public double CornerRadius
	{
		get => (double)GetValue(CornerRadiusProperty);
		set => SetValue(CornerRadiusProperty, value);
	}

	/// <summary>
	/// Gets or sets the color of the container border stroke.
	/// </summary>
	public static readonly BindableProperty StrokeColorProperty =
		BindableProperty.Create(
			nameof(StrokeColor),
			typeof(Color),
			typeof(SearchBarControl),
			defaultValue: Color.FromArgb("#999999"),
			defaultBindingMode: BindingMode.OneWay,
			propertyChanged: (b, _, n) => ((SearchBarControl)b)._border.Stroke = new SolidColorBrush((Color)n));

	public Color StrokeColor
	{
		get => (Color)GetValue(StrokeColorProperty);
		set => SetValue(StrokeColorProperty, value);
	}

	/// <summary>
	/// Gets or sets the character shown in the fixed-width left icon column.
	/// Set to <c>null</c> to hide the icon.
	/// </summary>
	public static readonly BindableProperty LeftIconTextProperty =
		BindableProperty.Create(
			nameof(LeftIconText),
			typeof(string),
			typeof(SearchBarControl),
			defaultValue: null,
			defaultBindingMode: BindingMode.OneWay,
			propertyChanged: (b, _, n) => {
				SearchBarControl self = (SearchBarControl)b;
				self._leftIcon.Text = (string?)n;
				// Only null hides the column. An empty string keeps it visible.
				self._leftContainer.IsVisible = n != null;
			});

	public string? LeftIconText
	{
		get => (string?)GetValue(LeftIconTextProperty);
		set => SetValue(LeftIconTextProperty, value);
	}

	/// <summary>
	/// Gets or sets the character shown in the fixed-width right icon column.
	/// Set to <c>null</c> to hide the icon.
	/// </summary>
	public static readonly BindableProperty RightIconTextProperty =
		BindableProperty.Create(
			nameof(RightIconText),
			typeof(string),
			typeof(SearchBarControl),
			defaultValue: null,
			defaultBindingMode: BindingMode.OneWay,
			propertyChanged: (b, _, n) => {
				SearchBarControl self = (SearchBarControl)b;
				self._rightIcon.Text = (string?)n;
				self._rightContainer.IsVisible = n != null;
			});

	public string? RightIconText
	{
		get => (string?)GetValue(RightIconTextProperty);
		set => SetValue(RightIconTextProperty, value);
	}

	/// <summary>Occurs when the text changes.</summary>
	public event EventHandler<TextChangedEventArgs>? TextChanged;

	/// <summary>Occurs when the Return key is pressed.</summary>
	public event EventHandler? Completed;

	/// <summary>Occurs when the inner Entry receives focus.</summary>
	public event EventHandler<FocusEventArgs>? EntryFocused;

	/// <summary>Occurs when the inner Entry loses focus.</summary>
	public event EventHandler<FocusEventArgs>? EntryUnfocused;

	/// <summary>Gets a value indicating whether the inner Entry is currently focused.</summary>
	public bool IsEntryFocused => _entry.IsFocused;

	public SearchBarControl()
	{
		// Must run first, because the named child views used below are created here.
		InitializeComponent();

		// Icon size follows FontSize, so a font change reaches the column widths and the Entry
		// margin through these handlers.
		_leftIcon.SizeChanged += (_, _) => { UpdateContainerWidths(); UpdateEntryMargin(); };
		_rightIcon.SizeChanged += (_, _) => { UpdateContainerWidths(); UpdateEntryMargin(); };

		_entry.HandlerChanged += (_, _) =>
		{
			// On Windows the native TextBox draws its own border, focus rectangle and minimum
			// height. These resources are overridden on the TextBox itself so only the outer
			// rounded border frames the control. Other platforms skip this block.
			if (_entry.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.TextBox tb) {
				Microsoft.UI.Xaml.Media.SolidColorBrush transparent =
					new(Microsoft.UI.Colors.Transparent);
				Microsoft.UI.Xaml.Thickness zero = new(0);

				tb.Resources["TextBoxBorderBrush"] = transparent;
				tb.Resources["TextBoxBorderBrushPointerOver"] = transparent;
				tb.Resources["TextBoxBorderBrushFocused"] = transparent;
				tb.Resources["TextBoxBorderBrushDisabled"] = transparent;
				tb.Resources["TextControlBorderBrush"] = transparent;
				tb.Resources["TextControlBorderBrushFocused"] = transparent;
				tb.Resources["TextControlBorderBrushPointerOver"] = transparent;
				tb.Resources["TextControlBorderThemeThickness"] = zero;
				tb.Resources["TextControlBorderThemeThicknessFocused"] = zero;
				tb.Resources["TextControlBorderThemeThicknessPointerOver"] = zero;
				tb.Resources["FocusVisualPrimaryThickness"] = zero;
				tb.Resources["FocusVisualSecondaryThickness"] = zero;
				tb.UseSystemFocusVisuals = false;
				tb.MinHeight = 0;
			}
		};
	}

	private void UpdateContainerWidths()
	{
		// Width stays non-positive until the icon has been laid out. Only a measured width is
		// copied, so the column keeps its previous request until then.
		if (_leftIcon.Width > 0) {
			_leftContainer.WidthRequest = _leftIcon.Width;
		}

		if (_rightIcon.Width > 0) {
			_rightContainer.WidthRequest = _rightIcon.Width;
		}
	}

	private void UpdateEntryMargin()
	{
		// A hidden or unmeasured icon adds no margin. For example, a visible left icon 16 wide and
		// a hidden right icon give Margin(16, 0, 0, 0).
		double left = _leftContainer.IsVisible && _leftIcon.Width > 0
			? _leftIcon.Width : 0;
		double right = _rightContainer.IsVisible && _rightIcon.Width > 0
			? _rightIcon.Width : 0;
		_entry.Margin = new Thickness(left, 0, right, 0);
	}

	/// <summary>
	/// Synchronises the control's <see cref="Text"/> binding with the Entry value,
	/// then forwards the event to subscribers of <see cref="TextChanged"/>.
	/// </summary>
	/// <param name="sender">The inner Entry.</param>
	/// <param name="e">The text-changed event data.</param>
	private void OnEntryTextChanged(object? sender, TextChangedEventArgs e)
	{
		// Writes the bindable value directly so a two-way binding sees user typing. It is skipped
		// when the change came from the Text property itself.
		if (Text != e.NewTextValue) {
			SetValue(TextProperty, e.NewTextValue);
		}

		// Forwarded on every Entry change, including changes pushed in through Text.
		TextChanged?.Invoke(this, e);
	}

	/// <summary>Forwards the Entry <c>Completed</c> event (Return key) to subscribers.</summary>
	private void OnEntryCompleted(object? sender, EventArgs e) => Completed?.Invoke(this, e);

	/// <summary>Forwards the Entry <c>Focused</c> event to subscribers.</summary>
	private void OnEntryFocused(object? sender, FocusEventArgs e) => EntryFocused?.Invoke(this, e);

	/// <summary>Forwards the Entry <c>Unfocused</c> event to subscribers.</summary>
	private void OnEntryUnfocused(object? sender, FocusEventArgs e) => EntryUnfocused?.Invoke(this, e);
}
