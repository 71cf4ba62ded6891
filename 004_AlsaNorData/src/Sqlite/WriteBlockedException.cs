namespace AlsaNor.Data;

/// <summary>A write refused because the device is in <see cref="WriteMode.Restricted"/>; the message is Arabic.</summary>
public sealed class WriteBlockedException : InvalidOperationException
{
    public WriteBlockedException(string messageAr)
        : base(messageAr)
    {
    }
}
