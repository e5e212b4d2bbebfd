using ApiDefs;

namespace CysaRio;

/// <summary>
/// Managed copy of one stream of a camera, as listed in <see cref="CameraInfo.Streams"/>.
/// </summary>
public class StreamDefinitions
{
    public OscarStreamType Type { get; set; }

    public string Name { get; set; }

    public string RtspUrl { get; set; }
}
