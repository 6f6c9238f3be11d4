namespace CheckpointSensorVisual
{
    /// <summary>When the checkpoint look is shown (config Visibility.Mode).</summary>
    public enum VisibilityMode
    {
        Always,
        Proximity,
        Raycast,
        Both,
    }

    /// <summary>Ring material (config Look.RingStyle).</summary>
    public enum RingStyle
    {
        Emissive,
        Hologram,
    }
}
