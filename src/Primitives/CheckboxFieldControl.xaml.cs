using System;
using System.ComponentModel;
using System.Linq;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Ralmefen.Configuration.Editor.Controls.Services;

namespace Ralmefen.Configuration.Editor.Controls.Primitives;

public partial class CheckboxFieldControl : ContentView
{
	// ── Public bindable properties ────────────────────────────────────────────

	public static readonly BindableProperty LabelTextProperty =
		BindableProperty.Create(
			nameof(LabelText), typeof(string), typeof(CheckboxFieldControl), defaultValue: string.Empty);

	public string LabelText
	{
		get => (string)GetValue(LabelTextProperty);
		set => SetValue(LabelTextProperty, value);
	}

	public static readonly BindableProperty IsCheckedProperty =
		BindableProperty.Create(
			nameof(IsChecked), typeof(bool), typeof(CheckboxFieldControl),
			defaultValue: false,
			defaultBindingMode: BindingMode.TwoWay);

	public bool IsChecked
	{
		get => (bool)GetValue(IsCheckedProperty);
		set => SetValue(IsCheckedProperty, value);
	}

	/// <summary>
	/// FormattedString shown as a tooltip on the ⓘ icon. The icon is only
	/// visible when this property carries non-empty text.
	/// </summary>
	public static readonly BindableProperty DescriptionFormattedTextProperty =
		BindableProperty.Create(
			nameof(DescriptionFormattedText),
			typeof(FormattedString),
			typeof(CheckboxFieldControl),
			defaultValue: null,
			propertyChanged: (b, _, n) =>
			{
				var c       = (CheckboxFieldControl)b;
				string? txt = ExtractPlainText(n as FormattedString);
				c._infoIcon.Opacity = string.IsNullOrEmpty(txt) ? 0 : 1;
				ToolTipProperties.SetText(c._infoIcon, string.IsNullOrEmpty(txt) ? null : txt);
			});

	public FormattedString DescriptionFormattedText
	{
		get => (FormattedString)GetValue(DescriptionFormattedTextProperty);
		set => SetValue(DescriptionFormattedTextProperty, value);
	}

	// ── Column alignment ──────────────────────────────────────────────────────

	/// <summary>
	/// Show or hide the required asterisk. Reserves width via Opacity
	/// to avoid shifting the checkbox horizontally.
	/// </summary>
	public void SetRequired(bool required) =>
		_requiredMark.Opacity = required ? 1 : 0;

	/// <summary>
	/// Total x-offset from the control's left edge to where the checkbox
	/// button starts (left padding + label grid width + 8px gap).
	/// Returns 0 until the first layout pass completes.
	/// </summary>
	public double InputColumnOffset =>
		_labelGrid.Width > 0
			? _rootBorder.Padding.Left + _labelGrid.Width + 8   // 8 = column spacing
			: 0;

	/// <summary>
	/// Pin the label column to an exact width. Pass -1 to restore natural sizing.
	/// </summary>
	public void SetLabelColumnWidth(double w) =>
		_labelText.WidthRequest = w;

	/// <summary>
	/// Width of the label text when rendered bold, used to compute the
	/// column width when this control's label is the longest in the group.
	/// </summary>
	public double NaturalLabelWidth
	{
		get
		{
			var saved = _labelText.FontAttributes;
			_labelText.FontAttributes = FontAttributes.Bold;
			var w = _labelText.Measure(double.PositiveInfinity,
			                           double.PositiveInfinity).Width;
			_labelText.FontAttributes = saved;
			return w;
		}
	}

	// ── Programmatic focus ────────────────────────────────────────────────────

	/// <summary>Programmatically moves keyboard focus to the checkbox button.</summary>
	public void FocusCheckbox() =>
		_theCheckbox.Focus();

	// ── Private state ─────────────────────────────────────────────────────────

	private bool _checkboxFocused;

	// ── Helpers ───────────────────────────────────────────────────────────────

	private static string? ExtractPlainText(FormattedString? fs) =>
		fs == null ? null
		: string.Concat(fs.Spans.Select(s => s.Text ?? string.Empty)).Trim();

	// ── Constructor ───────────────────────────────────────────────────────────

	public CheckboxFieldControl()
	{
		InitializeComponent();

		// ── Spotlight ────────────────────────────────────────────────────
		var hoverGesture = new PointerGestureRecognizer();
		hoverGesture.PointerEntered += (_, _) => SpotlightService.Instance.SetActive(this);
		hoverGesture.PointerExited  += (_, _) => SpotlightService.Instance.ClearActive(this);
		GestureRecognizers.Add(hoverGesture);

		object? nativeRootTapWired = null;
		_rootBorder.HandlerChanged += (_, _) =>
		{
			if (nativeRootTapWired == _rootBorder.Handler?.PlatformView)
				return;

			if (_rootBorder.Handler?.PlatformView is Microsoft.UI.Xaml.UIElement nativeRoot)
			{
				nativeRoot.AddHandler(
					Microsoft.UI.Xaml.UIElement.TappedEvent,
					new Microsoft.UI.Xaml.Input.TappedEventHandler((_, _) =>
					{
						SpotlightService.Instance.NotifyControlTap(this);
						SpotlightService.Instance.ClearSearchLockOnBackgroundTap();
					}),
					handledEventsToo: true);
				nativeRootTapWired = nativeRoot;
			}
		};

		var labelTap = new TapGestureRecognizer();
		labelTap.Tapped += (_, _) =>
		{
			_theCheckbox.Focus();
		};
		_labelGrid.GestureRecognizers.Add(labelTap);

		// ── Focus ────────────────────────────────────────────────────────
		// Track checkbox focus and hold the edit lock while it lasts.
		_theCheckbox.Focused += (_, _) =>
		{
			_checkboxFocused = true;
			SpotlightService.Instance.SetEditLock(this);
		};
		_theCheckbox.Unfocused += (_, _) =>
		{
			_checkboxFocused = false;
			SpotlightService.Instance.ClearSearchLock(this);
			SpotlightService.Instance.ClearEditLock(this);
		};

		// ── Platform fixes ────────────────────────────────────────────────
		// Remove the native CheckBox's default minimum width so the 32px
		// WidthRequest set in XAML applies.
		_theCheckbox.HandlerChanged += (_, _) =>
		{
			if (_theCheckbox.Handler?.PlatformView
			    is Microsoft.UI.Xaml.Controls.CheckBox nativeCheck)
			{
				nativeCheck.MinWidth = 0;
			}
		};

		// Apply the tooltip on the ⓘ label once its native view exists.
		_infoIcon.HandlerChanged += (_, _) =>
		{
			var tip = ExtractPlainText(DescriptionFormattedText);
			if (!string.IsNullOrEmpty(tip))
				ToolTipProperties.SetText(_infoIcon, tip);
		};

		// ── Enabled state ─────────────────────────────────────────────────
		// Refresh the spotlight styling whenever IsEnabled changes.
		PropertyChanged += (_, e) =>
		{
			if (e.PropertyName == IsEnabledProperty.PropertyName)
				OnSpotlightChanged(SpotlightService.Instance.Active);
		};
		Loaded           += OnSpotlightLoaded;
		Unloaded         += OnSpotlightUnloaded;
	}

	private void OnSpotlightLoaded(object? sender, EventArgs e)
	{
		SpotlightService.Instance.Register(this);
		SpotlightService.Instance.ActiveControlChanged += OnSpotlightChanged;
		OnSpotlightChanged(SpotlightService.Instance.Active);
	}

	private void OnSpotlightUnloaded(object? sender, EventArgs e)
	{
		SpotlightService.Instance.Unregister(this);
		SpotlightService.Instance.ActiveControlChanged -= OnSpotlightChanged;
	}

	private void OnSpotlightChanged(object? active)
	{
		bool isActive = active != null && (active == this || SpotlightService.IsDescendantOf(active, this));
		bool isDark = Application.Current?.RequestedTheme == AppTheme.Dark;
		var  sl     = SpotlightColors.Current;

		// ── Label text ────────────────────────────────────────────────────
		_labelText.TextColor      = isActive ? sl : (isDark ? Colors.White : Colors.Black);
		_labelText.FontAttributes = isActive ? FontAttributes.Bold : FontAttributes.None;
		_labelText.Shadow         = null;
		_rootBorder.Stroke        = new SolidColorBrush(Colors.Transparent);

		// ── Checkbox chrome ───────────────────────────────────────────────
		// The native CheckBox takes its brushes from theme resources. Setting
		// them as local resources on the native control overrides the theme
		// dictionary; removing them restores the theme's look.
		_checkboxBorder.Stroke = new SolidColorBrush(
			_checkboxFocused && IsEnabled ? sl : Colors.Transparent);

		if (!IsEnabled)
			return;

		if (_theCheckbox.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.CheckBox nativeCheck)
		{
			if (isActive)
			{
				byte  a     = (byte)(sl.Alpha       * 255f);
				byte  r     = (byte)(sl.Red          * 255f);
				byte  g     = (byte)(sl.Green        * 255f);
				byte  b     = (byte)(sl.Blue         * 255f);
				var   bord  = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(a, r, g, b));
				var   trans = new Microsoft.UI.Xaml.Media.SolidColorBrush(
				                  Microsoft.UI.Colors.Transparent); // fully transparent background

				// Borders use the accent color in every state; the background
				// is filled only when checked and stays transparent otherwise.
				nativeCheck.Resources["CheckBoxBackgroundUnchecked"]   = trans;
				nativeCheck.Resources["CheckBoxBorderBrushUnchecked"]  = bord;
				nativeCheck.Resources["CheckBoxBackgroundChecked"]     = bord;
				nativeCheck.Resources["CheckBoxBorderBrushChecked"]    = bord;
				nativeCheck.Resources["CheckBoxBackgroundPointerOver"] = trans;
				nativeCheck.Resources["CheckBoxBorderBrushPointerOver"]= bord;
				nativeCheck.Resources["CheckBoxBackgroundPressed"]     = trans;
				nativeCheck.Resources["CheckBoxBorderBrushPressed"]    = bord;
			}
			else
			{
				nativeCheck.Resources.Remove("CheckBoxBackgroundUnchecked");
				nativeCheck.Resources.Remove("CheckBoxBorderBrushUnchecked");
				nativeCheck.Resources.Remove("CheckBoxBackgroundChecked");
				nativeCheck.Resources.Remove("CheckBoxBorderBrushChecked");
				nativeCheck.Resources.Remove("CheckBoxBackgroundPointerOver");
				nativeCheck.Resources.Remove("CheckBoxBorderBrushPointerOver");
				nativeCheck.Resources.Remove("CheckBoxBackgroundPressed");
				nativeCheck.Resources.Remove("CheckBoxBorderBrushPressed");
			}
		}
	}
}
