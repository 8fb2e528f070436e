namespace Dralarix.Core.Licensing;

/// <summary>معرّفات الجهاز المستخدمة في التفعيل: معرّف المعالج ومعرّف الجهاز.</summary>
public interface IDeviceFingerprintService
{
    /// <summary>
    /// Both IDs feed activation, so their values must stay stable between runs.
    /// </summary>
    string GetProcessorId();
    string GetDeviceId();
}
