/*
 * Tests GenerateRubbish directly on small hand-built grids, using the shared GameManager and the
 * repository's loaded rubbish ids. The server collection keeps these tests from running in
 * parallel with JobTests.
 */
using System.Collections.Generic;
using System.Linq;
using BusinessObjects;
using Xunit;

namespace YourWorldServer.Tests
{
    [Collection("server")]
    public class GameManagerTests
    {
        private static Game NewGame(params List<int>[] rows)
        {
            Game game = new Game();
            game.Grid.AddRange(rows);
            // Each game is seeded with one holder, id 13 at (0,0), so the tests can check that new
            // holders are appended after it.
            game.SimplifiedGameObjects.Add(new RegionObjectHolder(13, 0, 0));
            return game;
        }

        [Fact]
        public void GenerateRubbish_fills_empty_cells_only_and_returns_what_it_added()
        {
            Game game = NewGame(new List<int> { 13, 0, 0 }, new List<int> { 0, 13, 0 }, new List<int> { 0, 0, 0 });

            List<RegionObjectHolder> added = GameManager.Instance.GenerateRubbish(game, 4);

            Assert.Equal(4, added.Count);
            // Row*3+column gives each cell of the 3 by 3 grid its own number, so 4 distinct values
            // mean 4 distinct cells.
            Assert.Equal(4, added.Select(h => h.GridX * 3 + h.GridY).Distinct().Count());
            Assert.All(added, h => Assert.Equal(h.Id, game.Grid[h.GridX][h.GridY]));
            Assert.All(added, h => Assert.Contains(h.Id, RegionObjectsRepository.Instance.RubbishIds));
            Assert.Equal(13, game.Grid[0][0]);
            Assert.Equal(13, game.Grid[1][1]);
            Assert.Equal(new[] { new RegionObjectHolder(13, 0, 0) }.Concat(added), game.SimplifiedGameObjects);
        }

        [Fact]
        public void GenerateRubbish_stops_when_no_empty_cell_or_no_rubbish_is_left()
        {
            Game game = NewGame(new List<int> { 13, 0 }, new List<int> { 0, 0 });

            // The 2 by 2 grid has 3 empty cells, so asking for 10 places only 3, and asking for 1
            // more afterwards places none.
            Assert.Equal(3, GameManager.Instance.GenerateRubbish(game, 10).Count);
            Assert.DoesNotContain(0, game.Grid.SelectMany(row => row));
            Assert.Empty(GameManager.Instance.GenerateRubbish(game, 1));

            List<int> rubbishIds = RegionObjectsRepository.Instance.RubbishIds;
            // With an empty id list swapped in, no cell gets filled; the finally block puts the
            // loaded list back for the other tests.
            RegionObjectsRepository.Instance.RubbishIds = new List<int>();
            try
            {
                game = NewGame(new List<int> { 0, 0 });
                Assert.Empty(GameManager.Instance.GenerateRubbish(game, 1));
                Assert.Equal(new[] { 0, 0 }, game.Grid[0]);
            }
            finally
            {
                RegionObjectsRepository.Instance.RubbishIds = rubbishIds;
            }
        }
    }
}
