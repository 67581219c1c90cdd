using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.DataProtection;

namespace Allabex.Orchard.Esia.Configuration;

/// <summary>
/// The state: the authentication properties, serialized and protected.
/// </summary>
public class SimpleStateDataFormat : SecureDataFormat<AuthenticationProperties>
{
    public SimpleStateDataFormat(IDataSerializer<AuthenticationProperties> serializer, IDataProtector protector)
        : base(serializer, protector)
    {
    }
}
