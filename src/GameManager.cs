/*
 * Keeps the server's games by map id and the subscribed players' streams by player id. The first
 * GetGame for a map stores a null placeholder and queues an asynchronous query to the data
 * service. When the query returns, LoadMapCompleted builds an empty grid of the map's size, places
 * rubbish through GenerateRubbish, stores the game and hands it to GameInitializationCompleted.
 * Every read and write of the games dictionary happens under a lock on it.
 */
using System;
using System.Collections.Generic;
using System.Data.Services.Client;
using System.IO;
using System.Linq;
using System.Threading;
using YourWorldServer.GreenWorldEntitiesService;
using BusinessObjects;

namespace YourWorldServer
{
    public class GameManager
    {
        /// <summary>
        /// wcf service client
        /// </summary>
        GreenWorldEntities entities;

        /// <summary>
        /// games by map id, null while the map is loading
        /// </summary>
        Dictionary<int, Game> games;

        /// <summary>
        /// One generator serves every GenerateRubbish call, both for picking cells and for picking
        /// rubbish ids.
        /// </summary>
        Random random = new Random();

        #region Singleton

        private static GameManager instance;

        #endregion

        #region Private methods

        private GameManager()
        {
            games = new Dictionary<int, Game>();
            Players = new Dictionary<int, PlayerStream>();
            // The client is built once, from the value ServiceUrl holds when Instance is first
            // read; setting ServiceUrl later leaves this client on the old url.
            this.entities = new GreenWorldEntities(new Uri(ServiceUrl, UriKind.Absolute));
        }

        #endregion

        #region Properties

        private static string serviceUrl;
        public static string ServiceUrl
        {
            get { return GameManager.serviceUrl; }
            set { GameManager.serviceUrl = value; }
        }

        public static GameManager Instance
        {
            get
            {
                if (instance == null)
                    instance = new GameManager();
                return instance;
            }
        }

        private Action<Game> gameInitializationCompleted;
        /// <summary>
        /// called with the game of a map once the map is loaded
        /// </summary>
        public Action<Game> GameInitializationCompleted
        {
            get { return gameInitializationCompleted; }
            set { gameInitializationCompleted = value; }
        }

        private Dictionary<int, PlayerStream> players;
        /// <summary>
        /// subscribed players' streams by player id
        /// </summary>
        public Dictionary<int, PlayerStream> Players
        {
            get { return players; }
            private set { players = value; }
        }

        #endregion

        #region Public methods

        public void AddGamePlayer(PlayerStream playerStream)
        {
            // Entries are keyed by player id, so subscribing the same id again replaces its
            // earlier stream instead of adding a second one.
            Players[playerStream.Player.Id] = playerStream;
        }

        public Player GetPlayer(int id)
        {
            // An unknown id gives null here and in GetPlayerCommunicationChannel, rather than a
            // KeyNotFoundException.
            if (!Players.ContainsKey(id))
                return null;
            return Players[id].Player;
        }

        public Stream GetPlayerCommunicationChannel(int playerId)
        {
            if (!Players.ContainsKey(playerId))
                return null;
            return Players[playerId].Stream;
        }

        /// <summary>
        /// the game of the map, or null while the map is not loaded yet
        /// </summary>
        public Game GetGame(int mapId)
        {
            lock (games)
            {
                // The null placeholder marks the map as loading, so later calls return null
                // without starting a second load. A failed load removes the placeholder, so the
                // next call tries again.
                if (!games.ContainsKey(mapId))
                {
                    games.Add(mapId, null);
                    LoadMap(mapId);
                }
                return games[mapId];
            }
        }

        /// <summary>
        /// puts up to count random rubbish objects on random empty cells of the game grid
        /// </summary>
        public List<RegionObjectHolder> GenerateRubbish(Game game, int count)
        {
            // The repository's current list is read on each call, so a list swapped in takes
            // effect at the next call; if the list is empty, nothing is placed.
            List<int> rubbishIds = RegionObjectsRepository.Instance.RubbishIds;
            // Grid's outer list holds the rows, so Row indexes a row and Column a cell within it;
            // only cells holding 0 qualify.
            var emptyCells = (from row in Enumerable.Range(0, game.Grid.Count)
                              from column in Enumerable.Range(0, game.Grid[row].Count)
                              where game.Grid[row][column] == 0
                              select new { Row = row, Column = column }).ToList();

            List<RegionObjectHolder> added = new List<RegionObjectHolder>();
            // The loop stops at count, or earlier when no empty cell or no rubbish id is left; for
            // example, 3 empty cells and a count of 10 give 3 holders.
            while (added.Count < count && emptyCells.Count > 0 && rubbishIds.Count > 0)
            {
                int index = random.Next(emptyCells.Count);
                var cell = emptyCells[index];
                // Removing the chosen cell keeps any cell from being filled twice, while rubbish
                // ids are drawn with repeats allowed.
                emptyCells.RemoveAt(index);

                int id = rubbishIds[random.Next(rubbishIds.Count)];
                game.Grid[cell.Row][cell.Column] = id;

                // GridX is the row and GridY the column, matching Grid[GridX][GridY].
                RegionObjectHolder holder = new RegionObjectHolder(id, cell.Row, cell.Column);
                game.SimplifiedGameObjects.Add(holder);
                added.Add(holder);
            }
            return added;
        }

        #endregion

        #region Private methods

        private void LoadMap(int mapId)
        {
            // The cast gives back a DataServiceQuery, so the filtered query can run asynchronously
            // through BeginExecute.
            DataServiceQuery<Map> mapQuery = entities.Maps.Where(m => m.Id == mapId) as DataServiceQuery<Map>;
            //started on another thread, so that a load that completes at once never runs inside GetGame's caller
            ThreadPool.QueueUserWorkItem(_ => mapQuery.BeginExecute(state => LoadMapCompleted(state, mapId), mapQuery));
        }

        private void LoadMapCompleted(IAsyncResult state, int mapId)
        {
            Game game;
            try
            {
                // The query travels as the async state, so EndExecute is called on the same query
                // object that began the request.
                DataServiceQuery<Map> mapQuery = state.AsyncState as DataServiceQuery<Map>;
                // First throws when no map has this id, and that lands in the catch just as a
                // service error does.
                Map map = mapQuery.EndExecute(state).First();

                game = new Game() { MapId = map.Id };
                // The grid gets Height rows of Width zeros each; for example, a map 6 wide and 4
                // high gives 4 rows of 6 empty cells.
                for (int row = 0; row < map.Height; row++)
                    game.Grid.Add(new List<int>(new int[map.Width]));

                // Rubbish is placed before the game is stored, so GetGame never returns this game
                // without its rubbish.
                GenerateRubbish(game, Consts.UpdateRubbishCount);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Loading Map " + mapId + " Error: " + ex.Message);
                // Dropping the placeholder lets a later GetGame start a new load, and
                // GameInitializationCompleted is not called for this map.
                lock (games)
                    games.Remove(mapId);
                return;
            }

            // From here on, GetGame returns this game instead of null.
            lock (games)
                games[mapId] = game;
            GameInitializationCompleted(game);
        }

        #endregion
    }
}
