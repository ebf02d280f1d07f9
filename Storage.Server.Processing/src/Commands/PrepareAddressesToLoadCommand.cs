/*
 * Converts a zipped set of XML address registry files into semicolon-separated CSV files under a
 * configured folder. Execute first reads the top-level type dictionaries. Then, for each region
 * folder found in the archive, it parses address objects, houses and hierarchy records in that
 * order. The object and house parsers fill a shared map from object id to object kind, and the
 * hierarchy step keeps only records whose object appears in that map, so the hierarchy must be
 * read last. Records whose end date has passed are printed to the console and skipped by every
 * record parser.
 */
using System.Xml.XPath;
using Bsa.Msa.Common.Helpers;
using Bsa.Msa.Common.Services.Commands;
using Bsa.Msa.Common.Services.MessageHandling.Entities.Ver001;
using Bsa.Msa.Common.Settings;
using HtmlAgilityPack;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Storage.Server.Dal.Addresses;
using Storage.Server.Dal.Addresses.Entities;

namespace Storage.Server.Processing.Commands;

public class PrepareAddressesToLoadCommand : ICommand
{
  private readonly ILogger _logger;
  private readonly string _file;
  /// <summary>
  /// Region folder names to restrict output to, taken from a comma-separated setting; e.g. "77,78"
  /// gives ["77","78"], and empty pieces such as the one in "77,,78" are dropped.
  /// </summary>
  private readonly List<string> _regions;
  private readonly string _savePath;

  public PrepareAddressesToLoadCommand(ISettings settings, ILoggerFactory loggerFactory)
  {
    _logger = loggerFactory.CreateLogger<PrepareAddressesToLoadCommand>();
    _file = MessageHandlerSettingsHelper.GetAttStrValue(settings, "file", string.Empty);
    _regions = MessageHandlerSettingsHelper.GetAttStrValue(settings, "regions", string.Empty)?.Split(new []{","}, StringSplitOptions.RemoveEmptyEntries).ToList();
    _savePath = MessageHandlerSettingsHelper.GetAttStrValue(settings, "savePath", string.Empty);
  }
  
  public void Execute()
  {
    // An empty file setting means there is nothing to load, so the command ends without logging.
    if (string.IsNullOrEmpty(_file))
      return;

    if (!File.Exists(_file))
    {
      _logger.LogError($"File {_file} not exists for load address");
      return;
    }

    using (var fileStream = new FileStream(_file, FileMode.Open))
    {
      using (var zip = new System.IO.Compression.ZipArchive(fileStream))
      {
        // Object types are later keyed by short name and level to resolve textual TYPENAME values,
        // house types are exported, and additional house types are keyed by id to build house
        // names; ToDictionary throws if two additional types share an id.
        var addressTypes = ParseAddressTypes(zip, "AS_ADDR_OBJ_TYPES", "ADDRESSOBJECTTYPE");
        ParseAddressTypes(zip, "AS_APARTMENT_TYPES", "APARTMENTTYPE");
        var houseTypes = ParseAddressTypes(zip, "AS_HOUSE_TYPES", "HOUSETYPE");
        ParseAddressTypes(zip, "AS_ROOM_TYPES", "ROOMTYPE");
        var addHouseTypes = ParseAddressTypes(zip, "AS_ADDHOUSE_TYPES", "HOUSETYPE").ToDictionary(x => x.Id);


        CsvExport(Path.Combine(_savePath, $"AddressTypes.csv"), addressTypes, x => $"{x.Id};{x.Name};{x.Level};{x.ShortName};");
        CsvExport(Path.Combine(_savePath, $"HouseTypes.csv"), houseTypes, x => $"{x.Id};{x.Name};{x.Level};{x.ShortName};");
        // Region names are the first path segment of entries nested at least one folder deep, e.g.
        // "77/AS_HOUSES_x.xml" yields "77", while top-level type files with a single segment are
        // ignored; the list is de-duplicated and sorted.
        var regions = zip.Entries.Select(x => x.FullName.Split(new []{"/"}, StringSplitOptions.RemoveEmptyEntries).ToList()).Where(x => x.Count > 1).Select(x => x.First()).Distinct().OrderBy(x => x).ToList();

        // When FastAny reports configured regions, only archive regions named in the setting are
        // processed; configured names absent from the archive are silently ignored.
        if (_regions.FastAny())
          regions = regions.Where(x => _regions.Contains(x)).ToList();
        
        
        foreach (var region in regions)
        {
          // Filled by the object and house parsers for this region and then read by GetRelation,
          // so it is recreated for each region.
          var groupedAddresses = new Dictionary<long, AddressObjType>();

          // Contains matching means "77/AS_ADDR_OBJ" also matches entries such as
          // "77/AS_ADDR_OBJ_PARAMS", so the parameters and division entries are excluded.
          // First throws if the region has no such entry.
          var entries = zip.Entries.First(x => x.FullName.Contains($"{region}/AS_ADDR_OBJ") && !x.FullName.Contains($"{region}/AS_ADDR_OBJ_PARAMS") && !x.FullName.Contains($"{region}/AS_ADDR_OBJ_DIVISION"));
          List<AddressElement> addressElements; 
          
          using (var file = entries.Open())
          {
            // TYPENAME text is resolved through keys built from short name and level; ToDictionary
            // throws if two object types share the same short name and level.
            addressElements = ParseObjects(
              file,
              "OBJECT",
              "NAME",
              groupedAddresses,
              AddressObjType.Address,
              "TYPENAME", addressTypes.ToDictionary(x => $"{x.ShortName}_{x.Level}"));
          }

          CsvExport(Path.Combine(_savePath, $"Address{region}.csv"), addressElements, x => $"{x?.Level};{x?.TypeId.ToString() ?? string.Empty};{x.IsActual};{x.IsActive};{x.ParentId};{x.ObjectId};{x.Name};{x.PostIndex};");


          // Same prefix caveat as above: "AS_HOUSES" also matches "AS_HOUSES_PARAMS", so that
          // entry is excluded.
          entries = zip.Entries.First(x => x.FullName.Contains($"{region}/AS_HOUSES") && !x.FullName.Contains($"{region}/AS_HOUSES_PARAMS"));

          // Postal indexes must be read before houses, since ParseHouse attaches them by object
          // id.
          var postIndexes = ParsePostIndexes(zip, region);

          using (var fileAddHouseStream = entries.Open())
          {
            addressElements = ParseHouse(
              fileAddHouseStream, 
              addHouseTypes, 
              postIndexes,
              groupedAddresses, 
              AddressObjType.House
              );
          }
          
          CsvExport(Path.Combine(_savePath, $"Houses{region}.csv"),  addressElements, x => $"{x?.Level};{x?.TypeId.ToString() ?? string.Empty};{x.IsActual};{x.IsActive};{x.ParentId};{x.ObjectId};{x.Name};{x.PostIndex};");


          // Matched by a Contains test on the hierarchy prefix; First throws if the region has no
          // such entry.
          entries = zip.Entries.First(x => x.FullName.Contains($"{region}/AS_ADM_HIERARCHY"));

          using (var file = entries.Open())
          {
            var relations = this.GetRelation(file, groupedAddresses);
            CsvExport(Path.Combine(_savePath, $"Hierarchy{region}.csv"), relations, x => $"{x?.ParentId.ToString() ?? string.Empty};{x.ObjectId};{x.ObjectType};");
          }
        }
      }
    }
  }

  /// <summary>
  /// Builds parent links from ITEM records and keeps only those whose OBJECTID was registered by
  /// ParseObjects or ParseHouse, tagging each with the recorded kind. An ITEM whose object is
  /// unknown is dropped, and long.Parse throws if either id attribute is missing or not numeric.
  /// </summary>
  private List<AddressRelation> GetRelation(Stream file, Dictionary<long, AddressObjType> addressElementsDic)
  {
    var relations = new List<AddressRelation>();
    
    XPathDocument doc = new XPathDocument(file);
    XPathNavigator nav = doc.CreateNavigator();
    
    foreach (XPathNavigator xpathStack in nav.Select("//ITEM"))
    {
      // DateTime.Parse throws when ENDDATE is absent or unparsable, so every ITEM must carry it.
      if (DateTime.Parse(xpathStack.GetAttribute("ENDDATE", string.Empty)) < DateTime.Now)
      {
        Console.WriteLine(xpathStack.OuterXml);
        continue;
      }
      
      var relation = new AddressRelation();
      relation.ObjectId = long.Parse(xpathStack.GetAttribute("OBJECTID", string.Empty));
      relation.ParentId = long.Parse(xpathStack.GetAttribute("PARENTOBJID", string.Empty));

      if (addressElementsDic.ContainsKey(relation.ObjectId))
      {
        relation.ObjectType = addressElementsDic[relation.ObjectId];
        relations.Add(relation);
      }
    }
    

    return relations;
  }

  /// <summary>
  /// Reads one type dictionary from the entry whose path starts with fileName, selecting every
  /// element named root anywhere in the document; it throws if no such entry exists.
  /// </summary>
  private List<AddressType> ParseAddressTypes(System.IO.Compression.ZipArchive zip, string fileName, string root)
  {
    // StartsWith on the full path matches only top-level entries, since region entries begin with
    // their folder name.
    var entry = zip.Entries.FirstOrDefault(x => x.FullName.StartsWith(fileName)) ?? throw new Exception($"Can't find file {fileName}");

    var addressTypes = new List<AddressType>();
    XPathDocument doc = new XPathDocument(entry.Open());
    XPathNavigator nav = doc.CreateNavigator();
    
    foreach (XPathNavigator xpathStack in nav.Select($"//{root}"))
    {
      var addressType = new AddressType();
      
      addressType.Id = int.Parse(xpathStack.GetAttribute("ID", string.Empty));
      // Records with id 0 are left out of the list and of any dictionary built from it.
      if (addressType.Id == 0)
        continue;
      
      // LEVEL is optional; when it is missing or non-numeric, the type keeps its default level.
      if (int.TryParse(xpathStack.GetAttribute("LEVEL", string.Empty), out var level))
        addressType.Level = level;
      
      addressType.Name = xpathStack.GetAttribute("NAME", string.Empty);
      addressType.ShortName = xpathStack.GetAttribute("SHORTNAME", string.Empty);
      
      addressTypes.Add(addressType);
    }

    return addressTypes;
  }

  /// <summary>
  /// Parses records named root into address elements and registers each object id in dic with
  /// addressObjType; the first kind recorded for an id is kept. OBJECTID, ISACTIVE and ISACTUAL are
  /// required, and a missing or non-numeric value throws.
  /// </summary>
  private List<AddressElement> ParseObjects(
    Stream file,
    string root, 
    string name, 
    Dictionary<long, AddressObjType> dic, 
    AddressObjType addressObjType, 
    string? typeAttribute = null, 
    Dictionary<string, AddressType>? types = null, 
    Dictionary<long, string>? postIndexes = null)
  {
    var addressElements = new List<AddressElement>();
    
    XPathDocument doc = new XPathDocument(file);
    XPathNavigator nav = doc.CreateNavigator();
    foreach (XPathNavigator xpathStack in nav.Select($"//{root}"))
    {
      if (DateTime.Parse(xpathStack.GetAttribute("ENDDATE", string.Empty)) < DateTime.Now)
      {
        Console.WriteLine(xpathStack.OuterXml);
        continue;
      }
      
      var address = new AddressElement();
      
      if (!long.TryParse(xpathStack.GetAttribute("OBJECTID", string.Empty), out var objectId))
        throw new Exception("Can't get OBJECTID");
    
      if (!int.TryParse(xpathStack.GetAttribute("ISACTIVE", string.Empty), out var active))
        throw new Exception("Can't get ISACTIVE");
      
      if (!int.TryParse(xpathStack.GetAttribute("ISACTUAL", string.Empty), out var actual))
        throw new Exception("Can't get ISACTUAL");
      
      if (int.TryParse(xpathStack.GetAttribute("LEVEL", string.Empty), out var level))
        address.Level = level;

      // Elements are built and added only when typeAttribute is given; the call in Execute always
      // passes "TYPENAME".
      if (!string.IsNullOrEmpty(typeAttribute))
      {
        // A numeric type attribute is used as the type id directly. Otherwise the text plus level
        // forms the lookup key: name "x" at level 7 looks up "x_7", or "x_0" when LEVEL is absent,
        // and the indexer throws when the key is not in types.
        if (int.TryParse(xpathStack.GetAttribute(typeAttribute, string.Empty), out var typeId))
          address.TypeId = typeId;
        else if (types != null)
          address.TypeId = types[$"{xpathStack.GetAttribute(typeAttribute, string.Empty)}_{address.Level.GetValueOrDefault()}"].Id;

        if (postIndexes != null && postIndexes.TryGetValue(objectId, out var pp))
          address.PostIndex = pp;
        
        address.ObjectId = objectId;
        address.ObjectGUID = xpathStack.GetAttribute("OBJECTGUID", string.Empty);
        address.Name = xpathStack.GetAttribute(name, string.Empty);
        // Each flag is true only for the value 1; any other integer gives false.
        address.IsActive = active == 1;
        address.IsActual = actual == 1;
       
        addressElements.Add(address);
        if(!dic.ContainsKey(address.ObjectId))
          dic.Add(address.ObjectId, addressObjType);
      }
    }

    return addressElements;
  }

  /// <summary>
  /// Parses HOUSE records into elements named from the house number plus up to two additions,
  /// attaches postal indexes by object id, and registers each id in dic in the same way as
  /// ParseObjects.
  /// </summary>
  private List<AddressElement> ParseHouse(
    Stream file,
    Dictionary<int, AddressType> addTypes,
    Dictionary<long, string> postIndexes,
    Dictionary<long, AddressObjType> dic,
    AddressObjType addressObjType)
  {
    var addressElements = new List<AddressElement>();
    
    XPathDocument doc = new XPathDocument(file);
    XPathNavigator nav = doc.CreateNavigator();
    foreach (XPathNavigator xpathStack in nav.Select("//HOUSE"))
    {
      if (DateTime.Parse(xpathStack.GetAttribute("ENDDATE", string.Empty)) < DateTime.Now)
      {
        Console.WriteLine(xpathStack.OuterXml);
        continue;
      }


      var address = new AddressElement();
      if (!long.TryParse(xpathStack.GetAttribute("OBJECTID", string.Empty), out var objectId))
        throw new Exception("Can't get OBJECTID");

      if (!int.TryParse(xpathStack.GetAttribute("ISACTIVE", string.Empty), out var active))
        throw new Exception("Can't get ISACTIVE");
      
      if (!int.TryParse(xpathStack.GetAttribute("ISACTUAL", string.Empty), out var actual))
        throw new Exception("Can't get ISACTUAL");


      if (int.TryParse(xpathStack.GetAttribute("HOUSETYPE", string.Empty), out var typeId))
        address.TypeId = typeId;


      if (postIndexes != null && postIndexes.TryGetValue(objectId, out var pp))
        address.PostIndex = pp;

      address.Name = xpathStack.GetAttribute("HOUSENUM", string.Empty);

      // An addition is appended only when its number is present. E.g. HOUSENUM "10", ADDNUM1 "2"
      // and an ADDTYPE1 whose short name is "k" give "10 k 2", while an ADDTYPE1 not in addTypes
      // gives "102" with no separator.
      var addNum1 = xpathStack.GetAttribute("ADDNUM1", string.Empty);

      if (!string.IsNullOrEmpty(addNum1))
      {
        // int.Parse throws when ADDNUM1 is present but ADDTYPE1 is missing or non-numeric.
        var addType1 = int.Parse(xpathStack.GetAttribute("ADDTYPE1", string.Empty));
        address.Name += !addTypes.ContainsKey(addType1) ? addNum1 : (" " + addTypes[addType1].ShortName + " " + addNum1);
      }
      
      var addNum2 = xpathStack.GetAttribute("ADDNUM2", string.Empty);


      if (!string.IsNullOrEmpty(addNum2))
      {
        var addType2 = int.Parse(xpathStack.GetAttribute("ADDTYPE2", string.Empty));
        address.Name += !addTypes.ContainsKey(addType2) ?  addNum2 : (" " + addTypes[addType2].ShortName + " " + addNum2);
      }


      address.ObjectId = objectId;
      address.ObjectGUID = xpathStack.GetAttribute("OBJECTGUID", string.Empty);
      address.IsActive = active == 1;
      address.IsActual = actual == 1;
      
      addressElements.Add(address);
      
      
      if(!dic.ContainsKey(address.ObjectId))
        dic.Add(address.ObjectId, addressObjType);
    }

    return addressElements;
  }

  /// <summary>
  /// Maps house object ids to VALUE from PARAM records with TYPEID 5 in the region's
  /// AS_HOUSES_PARAMS entry. It keeps only records whose end date is still in the future and the
  /// first value seen for each id, and it throws if the entry is missing.
  /// </summary>
  private Dictionary<long, string> ParsePostIndexes(System.IO.Compression.ZipArchive zip, string region)
  {
    var entry = zip.Entries.FirstOrDefault(x => x.FullName.StartsWith($"{region}/AS_HOUSES_PARAMS")) ?? throw new Exception($"Can't find file {region}/AS_HOUSES_PARAMS");

    var postIndexes = new Dictionary<long, string>();
    XPathDocument doc = new XPathDocument(entry.Open());
    XPathNavigator nav = doc.CreateNavigator();
    foreach (XPathNavigator xpathStack in nav.Select($"//PARAM[@TYPEID=5]"))
    {
      var objectId = long.Parse(xpathStack.GetAttribute("OBJECTID", string.Empty));
      var val = xpathStack.GetAttribute("VALUE", string.Empty);

      if (DateTime.Parse(xpathStack.GetAttribute("ENDDATE", string.Empty)) > DateTime.UtcNow)
      {
        if (!postIndexes.ContainsKey(objectId))
          postIndexes.Add(objectId, val);
      }
    }
    
    return postIndexes;
  }
  
  /// <summary>
  /// Writes one line per element through map with no header row, replacing any existing file; the
  /// mappers used in Execute end each line with a trailing semicolon.
  /// </summary>
  private void CsvExport<T>(string fileName, List<T> elements, Func<T, string> map)
  {
    using (var file = new StreamWriter(fileName))
    {
      for (var i = 0; i < elements.Count; i++)
      {
        var el = elements[i];
        file.WriteLine(map(el));
      }
    }
  }

  /// <summary>
  /// Nothing is held open between calls, since every stream is opened and closed inside Execute.
  /// </summary>
  public void Dispose()
  {
  }
}
