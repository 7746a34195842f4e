/*
 * Short NAS reference held in each SnapAgent's NasList: ID, serial and security key, saved in the
 * file as NasId, SerialNumber and SaSecurityKey. The parameterless constructor leaves all three
 * null.
 */
namespace ZENRATEC.Agent.Database
{
    public class SimpleNas
    {
        public string NasId
        {
            get;
            set;
        }

        public string SerialNumber
        {
            get;
            set;
        }

        public string SecurityKey
        {
            get;
            set;
        }

        public SimpleNas()
        {
            this.NasId = null;
            this.SerialNumber = null;
            this.SecurityKey = null;
        }

        public SimpleNas(string nasId, string nasSn, string securityKey)
        {
            this.NasId = nasId;
            this.SerialNumber = nasSn;
            this.SecurityKey = securityKey;
        }
    }
}
