// Stand-in for ScreenRecorderLib's Recorder, which no registry here serves. The project's files
// only import its namespace and the static members of Recorder, and call none of them, so the
// device-level recording engine is not rebuilt.
namespace ScreenRecorderLib;

public class Recorder { }
