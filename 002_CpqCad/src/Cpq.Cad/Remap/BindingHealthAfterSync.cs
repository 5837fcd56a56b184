using System.Collections.Generic;
using Cpq.Core.Capture;

namespace Cpq.Cad;

/// <summary>Пересвязка после sync/load.</summary>
public static class BindingHealthAfterSync
{
    /// <summary>Загружает карту, полный список сущностей проекта, вызывает <see cref="BindingRemapper.Remap"/> и сохраняет.</summary>
    public static int Run(string projectId)
    {
        BindingMap? map = BindingsStore.Load(projectId);
        // With no stored map, nothing is saved and 0 is returned, the same value as "no broken
        // bindings".
        if (map is null)
            return 0;
        CaptureGraph graph = CaptureStore.Load(projectId);
        List<ProjectEntityRef> entities = ProjectStore.LoadEntityRefs(projectId);
        int broken = BindingRemapper.Remap(map, graph, entities);
        BindingsStore.Save(map);
        return broken;
    }
}
