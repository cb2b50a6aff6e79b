/*
 * Keeps a list of models that, while tracing is on, marks inserted items Added and removed items
 * Deleted. Deleted items move to a side list so GetChanges can report them after the live items
 * whose state matches. UseTraceDataChanges passes the flag to every live and deleted item. Items
 * already present when tracing starts keep their state. ToModelCollection builds a collection and
 * sets tracing in one call.
 */
using System.Collections.ObjectModel;
using Newtonsoft.Json;

namespace Talletro.Shared.Models;

interface IModelCollection
{
    void UseTraceDataChanges(bool useTraceDataChanges);
    IEnumerable<ModelBase> GetChanges(ModelState states = ModelState.Changed);
}

public class ModelCollection<T> : ObservableCollection<T>, IModelCollection where T : ModelBase
{
    readonly List<T> _DeletedItems = new();
    bool _UseTraceDataChanges;

    public ModelCollection() { }

    public ModelCollection(IEnumerable<T> items) : base(items) { }

    public void UseTraceDataChanges(bool useTraceDataChanges)
    {
        _UseTraceDataChanges = useTraceDataChanges;
        foreach (var item in this.Concat(_DeletedItems))
            item.UseTraceDataChanges(useTraceDataChanges);
    }

    public IEnumerable<T> GetChanges(ModelState states = ModelState.Changed)
        => this.Concat(_DeletedItems).Where(i => (i.ModelState & states) != 0).ToList();

    IEnumerable<ModelBase> IModelCollection.GetChanges(ModelState states) => GetChanges(states);

    protected override void InsertItem(int index, T item)
    {
        if (_UseTraceDataChanges)
        {
            item.ModelState = ModelState.Added;
            item.UseTraceDataChanges(true);
        }
        base.InsertItem(index, item);
    }

    protected override void RemoveItem(int index)
    {
        // The item is read before the base removal, while this[index] still refers to it.
        TrackRemoval(this[index]);
        base.RemoveItem(index);
    }

    protected override void ClearItems()
    {
        foreach (var item in this)
            TrackRemoval(item);
        base.ClearItems();
    }

    void TrackRemoval(T item)
    {
        // An item still marked Added is dropped with no trace, so an add followed by a remove
        // leaves nothing in the changes.
        if (_UseTraceDataChanges && item.ModelState != ModelState.Added)
        {
            item.ModelState = ModelState.Deleted;
            _DeletedItems.Add(item);
        }
    }
}

public static class ModelCollectionExtensions
{
    public static ModelCollection<T> ToModelCollection<T>(this IEnumerable<T> items, bool useTraceDataChanges = true) where T : ModelBase
    {
        var collection = new ModelCollection<T>(items);
        collection.UseTraceDataChanges(useTraceDataChanges);
        return collection;
    }

    public static T Clone<T>(this T item) where T : ModelBase
        => JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(item))!;
}
