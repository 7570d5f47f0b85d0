/*
 * Declares a one-operation WCF contract exchanging byte arrays; the Name values, not the C# names,
 * appear on the wire.
 */
using System.Reflection;
using System.ServiceModel;

[Obfuscation(Exclude = true, StripAfterObfuscation = false)]
[ServiceContract(Name = "hKbV0NIkrxmjDtgaD7cJbeLP")]
public interface ILicenseService
{
    [OperationContract(Name = "EIGwTGOrLkVIf0FnPhJw9iR")]
    [Obfuscation(Exclude = true, StripAfterObfuscation = false)]
    byte[] ProcessLicenseBlob([MessageParameter(Name = "d2QSbxaR18gYVFU8I0")] byte[] data);
}
