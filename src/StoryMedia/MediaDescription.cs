namespace BelbeMex.StoryMedia;

/// <summary>
/// One reviewed description set, read from Descriptions.json. A timeline entry names its scene,
/// the director's parent path (Root) and the timeline asset; a video entry leaves Timeline empty
/// and is found by the file name of Source. Source is the game file, relative to the game folder,
/// whose SHA-256 (Sha256, upper-case hex) must match before any cue is read. Cameras are paths
/// under Root; a timeline is read only while one of them is enabled. Cue keys name description
/// resources.
/// </summary>
internal sealed record MediaDescription(
    string Scene,
    string Root,
    string Timeline,
    string Source,
    string Sha256,
    string[] Cameras,
    MediaCue[] Cues);
