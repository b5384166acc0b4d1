/*
 * Four SDL device kinds, numbered 0 to 3; the first two match DeviceKind's values.
 */
namespace Rewired.InputSources.SDL
{
	internal enum SDLDeviceType
	{
		[CustomObfuscation(rename = false)]
		Joystick,
		[CustomObfuscation(rename = false)]
		Gamepad,
		[CustomObfuscation(rename = false)]
		Mouse,
		[CustomObfuscation(rename = false)]
		Keyboard
	}
}
