/*
 * The garage number read by GaragemParametroRepository, null when none is saved.
 */
namespace Selnodex.PDV.Data.Entity
{
    public class GaragemParametro
    {
        public string Numero { get; set; }
    }
}
