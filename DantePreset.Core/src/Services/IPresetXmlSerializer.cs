/*
 * Converts presets to and from LINQ to XML documents; neither method takes a file or stream.
 */
using System.Xml.Linq;
using DantePreset.Core.Models;

namespace DantePreset.Core.Services;

public interface IPresetXmlSerializer
{
    DantePreset.Core.Models.DantePreset Deserialize(XDocument document);

    XDocument Serialize(DantePreset.Core.Models.DantePreset preset);
}
