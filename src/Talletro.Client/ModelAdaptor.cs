/*
 * Holds the state a list view binds to for ModelBase rows: the item collection, the current item,
 * the selection and the current field name, plus add and remove commands. Replacing ItemsSource
 * clears the selection. Changes to CurrentItem or to the selection raise their own events. The
 * delegates let a screen supply new items, react to an added one, veto a removal, or take removal
 * over entirely.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Talletro.Shared.Models;
using VagabondK.App;

namespace Talletro.Client;

public class ModelAdaptor<T> : NotifyPropertyChangeObject where T : ModelBase, new()
{
    public ModelAdaptor()
    {
        // Every change to the selection raises SelectedItemsChanged, including the clear when
        // ItemsSource is replaced.
        SelectedItems.CollectionChanged += (sender, e) => SelectedItemsChanged?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? CurrentItemChanged;
    public event EventHandler? SelectedItemsChanged;

    public ModelCollection<T>? ItemsSource { get => Get<ModelCollection<T>?>(); set => Set(value); }
    public T? CurrentItem { get => Get<T?>(); set => Set(value); }
    public ObservableCollection<T> SelectedItems => Get(() => new ObservableCollection<T>());
    public string? CurrentFieldName { get => Get<string?>(); set => Set(value); }

    public Func<T>? OnNewItemDelegate { get; set; }
    public Action<T>? OnAddedDelegate { get; set; }
    public Func<bool>? CanRemoveDelegate { get; set; }
    public Action? OnRemoveDelegate { get; set; }

    public InstantCommand AddCommand => GetCommand(Add);
    public InstantCommand RemoveCommand => GetCommand(Remove);

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);

        // Clearing drops selected items that belonged to the replaced collection.
        if (e.PropertyName == nameof(ItemsSource))
            SelectedItems.Clear();
        else if (e.PropertyName == nameof(CurrentItem))
            CurrentItemChanged?.Invoke(this, EventArgs.Empty);
    }

    void Add()
    {
        // A new item comes from OnNewItemDelegate or the parameterless constructor. It becomes
        // current even when ItemsSource is null and nothing was added.
        var item = OnNewItemDelegate?.Invoke() ?? new T();
        ItemsSource?.Add(item);
        CurrentItem = item;
        OnAddedDelegate?.Invoke(item);
    }

    void Remove()
    {
        // Only an explicit false vetoes; with no delegate, removal goes ahead.
        if (CanRemoveDelegate?.Invoke() == false)
            return;
        // A remove delegate replaces the default removal completely.
        if (OnRemoveDelegate != null)
        {
            OnRemoveDelegate();
            return;
        }
        // Removes the selection if there is one, else the current item. The selection is copied
        // first so that changes to SelectedItems during the removals can't break the loop.
        foreach (var item in SelectedItems.Count > 0 ? SelectedItems.ToArray() : CurrentItem != null ? [CurrentItem] : [])
            ItemsSource?.Remove(item);
    }
}
