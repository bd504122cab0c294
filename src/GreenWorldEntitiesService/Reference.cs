/*
 * A typed client for the GreenWorld entities data service. Each property of GreenWorldEntities
 * opens a query on one entity set, and the rows come back as the key-tagged classes below.
 */
using System;
using System.Data.Services.Client;
using System.Data.Services.Common;

namespace YourWorldServer.GreenWorldEntitiesService
{
    /// <summary>
    /// client of the GreenWorld entities data service
    /// </summary>
    public class GreenWorldEntities : DataServiceContext
    {
        public GreenWorldEntities(Uri serviceRoot) : base(serviceRoot) { }

        public DataServiceQuery<RegionObject> RegionObjects
        {
            // A new query is created on every read, so filters added to one query don't carry over
            // to the next.
            get { return CreateQuery<RegionObject>("RegionObjects"); }
        }

        public DataServiceQuery<Material> Materials
        {
            get { return CreateQuery<Material>("Materials"); }
        }

        public DataServiceQuery<Map> Maps
        {
            get { return CreateQuery<Map>("Maps"); }
        }
    }

    /// <summary>
    /// DataServiceKey names Id as the key by which the client identifies and tracks each entity.
    /// </summary>
    [DataServiceKey("Id")]
    public class RegionObject
    {
        public int Id { get; set; }

        public int MaterialTypeId { get; set; }

        public string Template { get; set; }
    }

    [DataServiceKey("Id")]
    public class Material
    {
        public int Id { get; set; }

        public string Type { get; set; }
    }

    /// <summary>
    /// a map, Width and Height are the size of its grid in tiles
    /// </summary>
    [DataServiceKey("Id")]
    public class Map
    {
        public int Id { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }
    }
}
