/*
 * Outcomes of a genuineness check; LicenceManager treats InternetError as still genuine.
 */
namespace Licencing
{
    public enum IsGenuineResult
    {
        Genuine = 0,
        GenuineFeaturesChanged,
        NotGenuine,
        NotGenuineInVM,
        InternetError
    }


}
