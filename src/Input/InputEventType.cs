/*
 * Names the mouse and keyboard actions an input event can describe.
 */
namespace DraleTor.Input
{
    public enum InputEventType
    {
        MouseMove,
        MouseDown,
        MouseUp,
        MouseDoubleClick,
        MouseWheel,
        KeyDown,
        KeyUp
    }
}
