using System.Windows.Forms;
using System.Media;
using System.Security.Cryptography;
using System.Runtime.Serialization.Json;
using System.Security.Principal;

namespace Rise
{
    /// <summary>
    /// Phases the reminder can be in.
    /// </summary>
    public enum Mode { Work, Due, Break, Meeting, Away }
}
