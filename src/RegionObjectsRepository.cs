/*
 * Keeps an in-memory table of region objects loaded from a WCF data service, keyed by Id, plus the
 * Ids whose Template marks them as rubbish. The single instance builds its service client from the
 * static ServiceUrl, so that must be set before Instance is first read. Initialize only starts an
 * asynchronous query. The table fills in the callback, and lookups made before then find nothing.
 */
using System;
using System.Data.Services.Client;
using System.Linq;
using YourWorldServer.GreenWorldEntitiesService;
using BusinessObjects;
using System.Collections.Generic;

namespace YourWorldServer
{
    public class RegionObjectsRepository
    {
        /// <summary>
        /// wcf service client
        /// </summary>
        GreenWorldEntities entities;

        #region Singleton

        private static RegionObjectsRepository instance;

        #endregion

        #region Private methods

        private RegionObjectsRepository()
        {
            RegionObjects = new Dictionary<int, RegionObject>();
            RubbishIds = new List<int>();
            // new Uri throws if ServiceUrl is null or not absolute when the singleton is first
            // created.
            this.entities = new GreenWorldEntities(new Uri(ServiceUrl, UriKind.Absolute));
        }

        #endregion

        #region Properties

        private static string serviceUrl;
        public static string ServiceUrl
        {
            get { return RegionObjectsRepository.serviceUrl; }
            set { RegionObjectsRepository.serviceUrl = value; }
        }

        public static RegionObjectsRepository Instance
        {
            get
            {
                if (instance == null)
                    instance = new RegionObjectsRepository();
                return instance;
            }
        }

        private Dictionary<int, RegionObject> regionObjects;
        public Dictionary<int, RegionObject> RegionObjects
        {
            get { return regionObjects; }
            private set { regionObjects = value; }
        }

        private List<int> rubbishIds;
        public List<int> RubbishIds
        {
            get { return rubbishIds; }
            set { rubbishIds = value; }
        }
        #endregion




        #region Public methods

        public void Initialize()
        {
            LoadRegionObjects();
        }

        public RegionObject GetRegionObject(int id)
        {
            if (!RegionObjects.ContainsKey(id))
                return null;
            return RegionObjects[id];
        }

        /// <summary>
        /// An unknown id yields null, as does a known object whose MaterialTypeId is the
        /// unspecified-bin id. Any other object becomes a fresh Rubbish carrying only its Id,
        /// whether or not that Id is in RubbishIds.
        /// </summary>
        public GameObject GetRubbishForId(int id)
        {
            RegionObject r = GetRegionObject(id);
            if (r == null || r.MaterialTypeId == Consts.UnSpecifiedBinId)
                return null;
            return new Rubbish() { Id = r.Id, Type = ObjectsType.Rubbish};
        }


        #endregion

        #region Private methods
        private void LoadRegionObjects()
        {
            DataServiceQuery<RegionObject> riquery = entities.RegionObjects;
            riquery.BeginExecute(new AsyncCallback(LoadRegionObjectsCompleted), riquery);
        }

        private void LoadRegionObjectsCompleted(IAsyncResult state)
        {
            try
            {
                DataServiceQuery<RegionObject> riquery = state.AsyncState as DataServiceQuery<RegionObject>;
                List<RegionObject> objects = riquery.EndExecute(state).ToList();

                foreach (RegionObject r in objects)
                {
                    // Dictionary.Add throws on a repeated Id, and the catch below then ends the
                    // loop, keeping the objects added so far.
                    RegionObjects.Add(r.Id, r);
                    if (r.Template == RegionObjectTypes.Rubbish.ToString())
                        RubbishIds.Add(r.Id);
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged; the table stays as far as it got and nothing retries.
                Console.WriteLine("Loading Region Objects Error: " + ex.Message);
            }
        }
        #endregion
    }
}
