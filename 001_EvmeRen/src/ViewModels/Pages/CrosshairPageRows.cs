using System.ComponentModel;
using System.Runtime.CompilerServices;
using EvmeRen.Models.Crosshair;

namespace EvmeRen.ViewModels.Pages;

/// <summary>Base for the crosshair page's small rows whose selection flag the page flips.</summary>
public abstract class CrosshairPageRow : INotifyPropertyChanged
{
	public event PropertyChangedEventHandler? PropertyChanged;

	protected void Set(ref bool field, bool value, [CallerMemberName] string? name = null)
	{
		if (field == value) return;
		field = value;
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
	}
}

/// <summary>One category filter chip of the reticle gallery.</summary>
public sealed class CategoryChip : CrosshairPageRow
{
	public CategoryChip(string name, bool isSelected)
	{
		Name = name;
		_isSelected = isSelected;
	}

	public string Name { get; }

	private bool _isSelected;
	public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }
}

/// <summary>One reticle of the gallery with the ready-made spec it draws.</summary>
public sealed class ReticleTile : CrosshairPageRow
{
	public ReticleTile(string id, string name, string description, string category, CrosshairSpec spec)
	{
		Id = id;
		Name = name;
		Description = description;
		Category = category;
		Spec = spec;
	}

	public string Id { get; }
	public string Name { get; }
	public string Description { get; }
	public string Category { get; }
	public CrosshairSpec Spec { get; }

	private bool _isEquipped;
	public bool IsEquipped { get => _isEquipped; set => Set(ref _isEquipped, value); }
}

/// <summary>One crosshair of the user's saved library.</summary>
public sealed class SavedCrosshairRow : CrosshairPageRow
{
	public SavedCrosshairRow(string id, string name, CrosshairSpec spec)
	{
		Id = id;
		Name = name;
		Spec = spec;
	}

	public string Id { get; }
	public string Name { get; }
	public CrosshairSpec Spec { get; }

	private bool _isActive;
	public bool IsActive { get => _isActive; set => Set(ref _isActive, value); }
}

/// <summary>A named colour swatch of the colour row.</summary>
public sealed record ColorPreset(string Name, string Hex);

/// <summary>One screen of the monitor map; Index is its place in the enumeration.</summary>
public sealed class MonitorOption : CrosshairPageRow
{
	public MonitorOption(int index, int windowsNumber, bool isPrimary, string caption, bool isSelected)
	{
		Index = index;
		WindowsNumber = windowsNumber;
		IsPrimary = isPrimary;
		Caption = caption;
		_isSelected = isSelected;
	}

	public int Index { get; }
	public int WindowsNumber { get; }
	public bool IsPrimary { get; }
	public string Caption { get; }

	private bool _isSelected;
	public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }
}
