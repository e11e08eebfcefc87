/*
 * Declares the licensing types: the possible license outcomes, the built-in public verification
 * keys and purchase settings, and interfaces for the time source and for storing license state so
 * either can be supplied from outside.
 */
using System;

namespace Rise
{
    public enum LicenseStatus { Trial, Activated, Expired, ClockChanged, StorageError, InvalidLicense }

    internal static class ProductionTrust
    {
        // Public RSA key only. Keep the matching private key outside this application.
        public const string PublicKey = "<RSAKeyValue><Modulus>0rnwAZM1LNyVENvcxBT0UEGQd/ngks3szKXnuDUS1VpZBsm+YwQ6CE/RgKkkr7Fe717xw+j1q5/uIFrS952ZxYTvXtCYKexFoSqz4yP/lzBm1Eah4bx57f5yaLHt9L1Y3Ha6D8S3S2sL3Dj3eNP3vJ5lCjbVK6JUXFrVUOAQESqkgUmHI6UaEMzr5YFNxpVasnbBcdYAijVirPwHi5uWqV7rLxuHql4OpGnhGa5m0RdAj6X9fHprW3hnVMeK0dFjjReB7FFEIpndEgnkYAk/PzVBx0Soo1+AaS1NfMc+D8ch2MRN2T27dxlWg+dkBT+GKdg4FVBU/2ZypjbBD2GE2zZPfAwskVsbQgIb+R3YQMJsyaQFiWFUllx5Ax4ruvn3aBOFmEFlpkIIbrfwL+jI0GvdiPQ5NQg0WvFdmC+wp+jqY9U3SC/lbrj+UPLBVRM6LlaTlSCLKZiwJboUPAdAxWgn9MVfumel306e1n7ZzTy0q3ZiJfA7+6BkP5/x2iV9</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        public const string CheckoutUrl = "https://store.example/pricing";
        /// <summary>
        /// Purchasing is switched off by this constant.
        /// </summary>
        public const bool PurchasesEnabled = false;
        /// <summary>
        /// Holds three keys, with PublicKey as the first entry.
        /// </summary>
        public static readonly string[] PublicKeys = { PublicKey,
            "<RSAKeyValue><Modulus>sx+fiX1bAVjQTWwKJRhqWO4Oa26Qb3Lh+KD0h1SuHGKm9yoDIlSJMdEDOPyDuqFLtZLaZiMn1pOlsnM880iMXRWjYVEriXFnwRFUYCiz91+xZ4k4X67sPuAOy2Vp8tfna3v0sVsd1gPR8Yn+r5gHWBivT8v67jHhH0x1pJeHtqJPMmvuj4KDRBVbj2rGvPJ/iV7nejmLwyfVgz7EDr6H/uVinXFVhvV4fjiFcyMhd8yNHOlEuusNjpzGun9ojh8V14aaWU5J05TYJ0Ar3N1ItTSYObhnZs/G7WDmuRWp6Kb+dLbZz+teFqIvo4aov5gg0YJHSkYPc7L7wWoTNTdGaEqt3Zkv0bpXN063jY3vZqZS8Yn9R+RKmGYROynWXrODIWDe6D3QaW+uKiewcnV/9ngmz7Jfq6onQO14Xj3BFUe28TCapOsTNdCezkRjm6OLQoWd5im8kRBPdpvmRIQdAzuQCAl+7gakXSBU26ihXjWLHv9TcoUqxhTpWLoXsjOR</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>",
            "<RSAKeyValue><Modulus>3WjGAiSYfNfeN1gpRfdpwldTV+x23Ios41jKnJch1kph3+6lbSMz1sbMwqUJHTbi56F5mVKd0yNmLDnLBh8NSMtjs4rxHhLjYy4nw6L1PK+8DnAvjg/DLN71tyuy210ldU2fxl6GnIeGW5PKGw96BmvnpcfAGDTLIB5KwvjezOugSaL9lUOln8+F3mdSihdNwuM+IXUy35MB09vnEWevvL5LVlGoQmNfOy2x7nUGoiDn2mTkipoZqaCxb3K8xWBxyFXVukNE5IdcH6lIZVjOl1UlDi0g84ufHxNVzz9ZP037H2aytORjA2tOMDcbfNsiIWM1m8tGyuXpoHlAbxJ/TX/7v/MJQtC/wnZ+998Ci0T9CEF7A63GvMGuYFac8kr2GSomenet0IfAp4lD0cfQV+Z7xk7vGzyotFiJSCp7DvP9Mo3yxcRpMRjS68GuCv8Gw96JLfkRmw5k24azgSr2N/63N3lRTcKu3nach0MWRt3rrq8eNXjXlkliAAjbUywb</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>" };
    }
    /// <summary>
    /// Gives the current UTC time through an interface, so an implementation other than the system
    /// clock can be supplied.
    /// </summary>
    public interface ILicenseClock { DateTimeOffset UtcNow { get; } }
    /// <summary>
    /// Load returns a stored LicenseState and Save writes one back; where it is kept is left to the
    /// implementation.
    /// </summary>
    public interface ILicenseStore { LicenseState Load(); void Save(LicenseState state); }
}
