/*
 * Licensable feature options, numbered from 0 for Base up to 5 for Split.
 */
using System.Xml.Serialization;

namespace ZalriTra.Caldavio.License
{
    public enum LicenseOption
    {
        Base = 0,
        Skills,
        WorkContents,
        Simulation,
        SoftLogic,
        Split
    }
}
