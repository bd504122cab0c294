/*
 * Holds the rubbish bins shown on each map, one per material type read from a WCF data service,
 * and the rubbish dropped into each. Initialize replaces the collection with an empty one and
 * starts an asynchronous query. Its callback adds one Bin per material, skipping the unspecified
 * type. Until the callback runs, the collection is empty and AddRubbishToBin finds no bin.
 * ServiceUrl must be set before an instance is built, because the constructor uses it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Services.Client;
using System.Linq;
using YourWorldServer.GreenWorldEntitiesService;

using BusinessObjects;
using System.Diagnostics;

namespace YourWorldServer
{
    public class RubbishBinsRepository
    {
        /// <summary>
        /// Service client.
        /// </summary>
        GreenWorldEntities entities;

        #region Singleton

        private static RubbishBinsRepository instance;

        #endregion
        
        #region Properties

        /// <summary>
        /// Gets or sets the service's URL.
        /// </summary>
        private static string serviceUrl;
        /// <summary>
        /// Gets or sets the service URL.
        /// </summary>
        /// <value>The service URL.</value>
        public static string ServiceUrl
        {
            get { return RubbishBinsRepository.serviceUrl; }
            set { RubbishBinsRepository.serviceUrl = value; }
        }


        /// <summary>
        /// Lazily creates one shared instance. The constructor is also public, so any separately
        /// created instance gets its own service client and bins.
        /// </summary>
        public static RubbishBinsRepository Instance
        {
            get
            {
                if (instance == null)
                    instance = new RubbishBinsRepository();
                return instance;
            }
        }

        private ObservableCollection<Bin> mapBinsCollection;
        /// <summary>
        /// bins collection to be displayed on each map
        /// </summary>
        public ObservableCollection<Bin> MapBinsCollection
        {
            get { return mapBinsCollection; }
            private set { mapBinsCollection = value; }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="RubbishBinsRepository"/> class.
        /// </summary>
        public RubbishBinsRepository()
        {
            this.entities = new GreenWorldEntities(new Uri(ServiceUrl, UriKind.Absolute));
        }
        #endregion

        #region Public methods

        public void Initialize()
        {
            // A new collection is made on each call, so bins already loaded and their contents are
            // dropped.
            MapBinsCollection = new ObservableCollection<Bin>();
            LoadBinsCollection();
        }

        public void ClearValues()
        {
            // Empties every bin's contents but keeps the bins themselves.
            foreach (Bin bin in MapBinsCollection)
                bin.ContentItems.Clear();
        }

        public void AddRubbishToBin(Rubbish rubbish, int binId)
        {
            // Bins are matched by MaterialId, so binId must be a material Id, not a position in
            // the collection.
            Bin bin = MapBinsCollection.Where(x => x.MaterialId == binId).FirstOrDefault();
            Debug.Assert(bin != null, "Bin not found!");
            bin.ContentItems.Add(rubbish);
        }

        #endregion

        #region Private methods

        /// <summary>
        /// load all bin types
        /// </summary>
        private void LoadBinsCollection()
        {
            DataServiceQuery<Material> matQuery = entities.Materials;
            matQuery.BeginExecute(new AsyncCallback(LoadMaterialTypesCompleted), matQuery);
        }

        private void LoadMaterialTypesCompleted(IAsyncResult state)
        {
            try
            {
                DataServiceQuery<Material> matQuery = state.AsyncState as DataServiceQuery<Material>;
                List<Material> materials = matQuery.EndExecute(state).ToList();

                foreach (Material material in materials)
                {                
                    //exclude unspecified bins types
                    if (material.Type == Consts.UnSpecifiedBinType)
                        continue;

                    // add the bin
                    Bin bin = new Bin() { Name = material.Type, MaterialId = material.Id };
                    // Adds to whatever collection MapBinsCollection holds when the query
                    // completes.
                    MapBinsCollection.Add(bin);
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged; bins added before the failure remain.
                Console.WriteLine("Loading Bins Error: " + ex.Message);
            }
        }

        #endregion
    }
}
