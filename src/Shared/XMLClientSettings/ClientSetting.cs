/*
 * Value type holding a latitude, longitude and admin password hash; XMLServerSettingsOld.Read
 * fills it by ref only after the whole file has parsed.
 */
namespace BRATEVEL.XMLServerSettings
{
    public struct ClientSetParams
    {
        public double latitude;
        public double longitude;
        public string AdminPasswordHash;

        public ClientSetParams(double latitude, double longitude, string AdminPasswordHash)
        {
            this.latitude = latitude;
            this.longitude = longitude;
            this.AdminPasswordHash = AdminPasswordHash;
        }
    }
}
