/*
 * Base for models with change tracking. Once tracing is on, the first property change marks an
 * Unchanged model Modified. A model still marked Unchanged also reports Modified when any of its
 * IModelCollection properties has changes. UseTraceDataChanges passes the switch on to those
 * collections.
 */
using System.ComponentModel;
using Newtonsoft.Json;
using VagabondK.App;

namespace Talletro.Shared.Models;

public abstract class ModelBase : NotifyPropertyChangeObject
{
    ModelState _ModelState;
    bool _UseTraceDataChanges;

    [JsonIgnore]
    public ModelState ModelState
    {
        // Only Unchanged is upgraded; for example, an Added model with changed child rows still
        // reports Added.
        get => _ModelState == ModelState.Unchanged && GetModelCollections().Any(c => c.GetChanges().Any()) ? ModelState.Modified : _ModelState;
        set => _ModelState = value;
    }

    public void UseTraceDataChanges(bool useTraceDataChanges)
    {
        _UseTraceDataChanges = useTraceDataChanges;
        foreach (var collection in GetModelCollections())
            collection.UseTraceDataChanges(useTraceDataChanges);
    }

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        // Added and Deleted are kept. The ModelState setter raises no change, so resetting it to
        // Unchanged holds until the next property change.
        if (_UseTraceDataChanges && _ModelState == ModelState.Unchanged)
            _ModelState = ModelState.Modified;
        base.OnPropertyChanged(e);
    }

    /// <summary>
    /// Found by reflection on every call, so collection properties that are null are skipped.
    /// </summary>
    IEnumerable<IModelCollection> GetModelCollections() => GetType().GetProperties()
        .Where(p => typeof(IModelCollection).IsAssignableFrom(p.PropertyType))
        .Select(p => p.GetValue(this))
        .OfType<IModelCollection>();
}
