/*
 * Mutable record holding one stream's name, URL and zoom flag; equality compares all three.
 */
using System;

namespace Visualization.App.Model.Common.Streaming;

public record VideoStreamConfiguration
{
    public string Name { get; set; }
    public Uri StreamUrl { get; set; }
    public bool IsZoomToFitEnabled { get; set; }
}
