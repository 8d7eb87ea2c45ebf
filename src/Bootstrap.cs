using System.Collections.Generic;

namespace DorvoTix;

/// <summary>The feed location, the keys used to verify releases and licences, and the products offered.</summary>
internal sealed record Bootstrap(string Feed,
    Dictionary<string,string> ReleaseKeys, Dictionary<string,string> LicenceKeys, Product[] Products);
