/*
 * Marks a change as Added (0) or Removed (1).
 */
using Communication.Common.Caching;
using Communication.Common.Values;

namespace Visualization.App.Model.SystemSchema.Events;

enum ChangeType {
    Added,
    Removed
}
