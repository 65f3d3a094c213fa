namespace Brimelor.App;

using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;

/// Side panel of the sign-up journey: the brand mark, a short tagline and
/// a vertical step list, where the current and the finished steps are
/// marked so a person can see where they are.
public sealed partial class JourneySidePanel : UserControl, INotifyPropertyChanged
{
	public event PropertyChangedEventHandler? PropertyChanged;

	/// 1..4: which step is current.
	public static readonly StyledProperty<int> CurrentStepProperty =
		AvaloniaProperty.Register<JourneySidePanel, int>(nameof(CurrentStep), 1);

	public int CurrentStep
	{
		get => GetValue(CurrentStepProperty);
		set => SetValue(CurrentStepProperty, value);
	}

	/// Each step, already numbered and its state computed, so the template
	/// does nothing but show it.
	public IReadOnlyList<StepItem> Steps { get; private set; }

	public JourneySidePanel()
	{
		// Built before InitializeComponent so the binding has a list on first load; the default of
		// 1 makes step 1 current and none done.
		Steps = BuildSteps(CurrentStep);
		InitializeComponent();
	}

	protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
	{
		base.OnPropertyChanged(change);
		if (change.Property == CurrentStepProperty)
		{
			Steps = BuildSteps(CurrentStep);
			// Steps is a plain property replaced whole, so the binding refetches only on this
			// event.
			PropertyChanged?.Invoke(this,
				new PropertyChangedEventArgs(nameof(Steps)));
		}
	}

	private static IReadOnlyList<StepItem> BuildSteps(int current)
	{
		// The journey has exactly four steps; they never change, only the
		// one that is current does.
		var titles = new[] { "إنشاء الحساب", "رمز التحقق", "اسم المحل", "ابدأ البيع" };
		var items = new StepItem[4];
		for (int i = 0; i < items.Length; i++)
		{
			int n = i + 1;
			// With current 3, steps 1–2 are done and 3 is current; 0 marks none, 5 or more marks
			// all four done.
			items[i] = new StepItem(n.ToString(), titles[i],
				n < current, n == current);
		}
		return items;
	}
}
