/*
 * Starts the launcher window and supplies the RSA public key that checks release signatures; the
 * caller of PublicKey must dispose the key it receives.
 */
using System;
using System.Security.Cryptography;
using System.Windows.Forms;
namespace AvalonLauncher
{
    public static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment, and Application.Run blocks until the
        /// launcher window is closed.
        /// </summary>
        [STAThread] static void Main(){Application.EnableVisualStyles();Application.Run(new LauncherWindow());}
        /// <summary>The public half of the release signing key (RSA); the caller owns the returned key.</summary>
        public static RSA PublicKey(){var key=RSA.Create();key.FromXmlString("<RSAKeyValue><Modulus>4dLt+m4cR7cTqvFhETdDzTtSoLjPcHnEVOa5K2nTG7P/Q3IpDZUz7buNDKNmILV+atNbyYnTe49+ORx6iAcejwpMadivcx9KMCejnYsGbcoDZcpl2mWdVS6cgwnnxyKuVumNQMKggKixQsGGAqruoQaYPvgvZuBUTWlCq3DDlXsqv4dVb00XWxX7u13eMuJa4U+X7xa82oyDrsDDy+Z4jB26Ymp5zP0RyHINrViXCaPr1oMpBlgJhY7toBwBQfn98EhtLe2JLFE82hPVPj6WXkso0skHz47hz+aYkVIFSyerwsVbJ+prdWDd1tURqIx/c+ridbML+HfvM7kW30VkuQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");return key;}
    }
}
