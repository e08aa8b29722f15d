using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace RevitMcpAddin
{
    /// <summary>
    /// Cuenta las revisiones del modelo activo: la 1 al abrirlo y una más por cada DocumentChanged,
    /// con el historial acotado de ids añadidos, modificados y borrados que usa la sincronización
    /// incremental (GeometryExporter.ExportIncrementalChanges). Se alimenta desde App en el hilo de
    /// Revit y se lee desde los hilos del servidor HTTP.
    /// </summary>
    public static class ModelChangeTracker
    {
        // Revisiones guardadas; una petición más antigua recibe el modelo completo.
        public const int MaxHistory = 500;

        private static readonly object _lock = new object();
        private static readonly List<RevisionDelta> _history = new List<RevisionDelta>();
        private static long _currentRevision;
        // Primera revisión cuyo delta ya no está en el historial (la apertura, o la última descartada).
        private static long _baseRevision;
        private static string _activeProjectName = "";
        private static DateTime _lastModifiedTime = DateTime.MinValue;

        public static long CurrentRevision { get { lock (_lock) return _currentRevision; } }
        public static string ActiveProjectName { get { lock (_lock) return _activeProjectName; } }
        public static DateTime LastModifiedTime { get { lock (_lock) return _lastModifiedTime; } }

        /// <summary>Documento recién abierto: revisión 1 y historial vacío.</summary>
        public static void OnDocumentOpened(Document doc)
        {
            if (doc == null || doc.IsFamilyDocument) return;
            lock (_lock)
            {
                _history.Clear();
                _currentRevision = 1;
                _baseRevision = 1;
                _activeProjectName = doc.Title ?? "";
                _lastModifiedTime = DateTime.Now;
            }
        }

        /// <summary>Una transacción confirmada: nueva revisión con sus ids.</summary>
        public static void OnDocumentChanged(DocumentChangedEventArgs e)
        {
            Document doc = e.GetDocument();
            if (doc == null || doc.IsFamilyDocument) return;
            var delta = new RevisionDelta
            {
                Timestamp = DateTime.Now,
                AddedIds = new HashSet<long>(e.GetAddedElementIds().Select(id => id.Value)),
                ModifiedIds = new HashSet<long>(e.GetModifiedElementIds().Select(id => id.Value)),
                DeletedIds = new HashSet<long>(e.GetDeletedElementIds().Select(id => id.Value)),
                ProjectTitle = doc.Title ?? ""
            };
            if (delta.AddedIds.Count + delta.ModifiedIds.Count + delta.DeletedIds.Count == 0) return;
            lock (_lock)
            {
                delta.Revision = ++_currentRevision;
                _history.Add(delta);
                if (_history.Count > MaxHistory)
                {
                    _baseRevision = _history[0].Revision;
                    _history.RemoveAt(0);
                }
                _activeProjectName = delta.ProjectTitle;
                _lastModifiedTime = delta.Timestamp;
            }
        }

        /// <summary>
        /// Deltas posteriores a <paramref name="sinceRevision"/>, si el historial cubre desde
        /// sinceRevision+1 hasta la revisión actual; si no, false (el cliente pide el modelo completo).
        /// </summary>
        public static bool CanProvideDelta(long sinceRevision, out List<RevisionDelta> deltas)
        {
            lock (_lock)
            {
                deltas = null;
                if (_currentRevision == 0 || sinceRevision < _baseRevision || sinceRevision > _currentRevision) return false;
                deltas = _history.Where(d => d.Revision > sinceRevision).ToList();
                return true;
            }
        }

        /// <summary>
        /// Une los deltas: un id borrado después deja de estar en añadidos y modificados, y uno
        /// añadido en la ventana no se repite en modificados.
        /// </summary>
        public static (IEnumerable<long> added, IEnumerable<long> updated, ICollection<long> deleted) AggregateDeltas(List<RevisionDelta> deltas)
        {
            var added = new HashSet<long>();
            var updated = new HashSet<long>();
            var deleted = new HashSet<long>();
            foreach (var d in deltas.OrderBy(x => x.Revision))
            {
                added.UnionWith(d.AddedIds);
                updated.UnionWith(d.ModifiedIds.Where(id => !added.Contains(id)));
                foreach (long id in d.DeletedIds)
                {
                    added.Remove(id);
                    updated.Remove(id);
                    deleted.Add(id);
                }
            }
            return (added, updated, deleted);
        }
    }
}
