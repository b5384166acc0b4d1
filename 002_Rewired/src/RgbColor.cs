/*
 * Stores a color as three bytes and exposes each channel both as a 0..1 float and as a raw byte.
 * The float setters convert their input and assign through the byte properties, so every property
 * setter raises ValueChanged. The constructors write the fields directly and raise nothing.
 */
using System;
using Rewired.Utils;

internal class RgbColor
{
    public event Action ValueChanged;

    byte _red;
    byte _green;
    byte _blue;

    // ------------------------------------------------------------------------
    // 0..1 float access to color channels.
    // ------------------------------------------------------------------------

    public float Red
    {
        get { return _red / 255.0f; }
        // Scales, truncates, then clamps: 0.5 gives 127, 1.2 gives 306 and then 255, and -0.1
        // gives -25 and then 0.
        set { RedByte = (byte)MathTools.Clamp((int)(value * 255.0f), 0, 255); }
    }

    public float Green
    {
        get { return _green / 255.0f; }
        set { GreenByte = (byte)MathTools.Clamp((int)(value * 255.0f), 0, 255); }
    }

    public float Blue
    {
        get { return _blue / 255.0f; }
        set { BlueByte = (byte)MathTools.Clamp((int)(value * 255.0f), 0, 255); }
    }

    // ------------------------------------------------------------------------
    // 0..255 integer access to color channels.
    // ------------------------------------------------------------------------

    public byte RedByte
    {
        get { return _red; }
        set
        {
            _red = value;
            // Fires even when the new value equals the old one.
            if (ValueChanged != null) ValueChanged();
        }
    }

    public byte GreenByte
    {
        get { return _green; }
        set
        {
            _green = value;
            if (ValueChanged != null) ValueChanged();
        }
    }

    public byte BlueByte
    {
        get { return _blue; }
        set
        {
            _blue = value;
            if (ValueChanged != null) ValueChanged();
        }
    }

    // ------------------------------------------------------------------------

    public RgbColor() { }

    /// <summary>
    /// Sets the fields directly, bypassing the properties, so ValueChanged is not raised here.
    /// </summary>
    public RgbColor(byte red, byte green, byte blue)
    {
        this._red = red;
        _green = green;
        _blue = blue;
    }
}
