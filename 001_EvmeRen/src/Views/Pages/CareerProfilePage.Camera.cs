namespace EvmeRen.Views.Pages;

public partial class CareerProfilePage
{
    /// <summary>True while the shared camera host is up, so the camera can be driven by a gamepad.
    /// MainWindow sets it again on every open, since the host can come and go between visits.</summary>
    public bool CameraGamepadAvailable { get; private set; }

    public void SetCameraGamepadState(bool available) => CameraGamepadAvailable = available;
}
