/// <summary>
/// An SDL device as an input source filters it: by name (SDL2 reads name, SDL3 reads Name).
/// </summary>
internal interface ISdlDevice
{
    string name { get; }
    string Name { get; }
}

/// <summary>
/// Marks an SDL controller (a device with its handle and haptics).
/// </summary>
internal interface ISdlController
{
}
