/*
 * Contract for reading, searching and saving cities, countries and geographic names, with one Save
 * overload per entity type.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Entities.Geo;

namespace Storage.Server.Dal.Geo;

/// <summary>
/// Cities, countries and geographic names.
/// </summary>
public interface IGeoNamesRepository
{
    City GetCity(long id);

    List<City> Search(string query);

    City Save(City city);

    Country Save(Country country);

    GeoName Save(GeoName geo);

    GeoName GetByName(string name);

    List<GeoName> GetAll();
}
