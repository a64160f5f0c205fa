/*
 * Checks which merchants stock bounty papers and at what price. The Chersonese paper appears only
 * at Session.Store in its town, other stores carry their own regions' papers, and the paper cannot
 * be sold. Buying it starts the restock timer kept in the region's Contract.
 */
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace Bounties.Tests
{
    public class ShopTests
    {
        private const string Listed = "-847590 Chersonese Bounty Paper";

        [Fact]
        public void TheTownStoreOffersOnePaperAndNoOtherMerchantDoes()
        {
            using var game = new Session();
            // Two listings give two matches, so reopening the shop does not stock a second copy.
            string twice = game.Run("shop " + Session.Store, "shop " + Session.Store);
            Assert.Equal(2, Regex.Matches(twice, Listed).Count);
            Assert.DoesNotContain("Bounty Paper", game.Run("shop someoneElse"));
            // The same store id in another scene stocks nothing.
            Assert.DoesNotContain("Bounty Paper", game.Run("scene Berg", "shop " + Session.Store));
            Assert.Contains("-847592 Enmerkar Forest Bounty Paper", game.Run("shop FU5328pcz025ME9tVRYP7g"));
            Assert.Contains("-847596 Abrassar Bounty Paper", game.Run("scene Levant", "shop 6fSS8CIi70WgslppPjI54w"));
        }

        [Fact]
        public void AnOnlineRoomStocksNothing()
        {
            using var game = new Session();
            PhotonNetwork.offlineMode = false;
            PhotonNetwork.inRoom = true;
            Assert.DoesNotContain("Bounty Paper", game.Run("shop " + Session.Store));
            PhotonNetwork.inRoom = false;
            Assert.Contains(Listed, game.Run("shop " + Session.Store));
        }

        [Fact]
        public void NoPaperIsStockedWhileItsItemIsNotRegistered()
        {
            // Without the paper's template there is no item to stock.
            using var game = new Session(null, "ChersoneseBountyPaper");
            Assert.DoesNotContain("Bounty Paper", game.Run("shop " + Session.Store));
        }

        [Fact]
        public void ThePaperCostsTheScrollPriceAtThatStoreOnly()
        {
            // A scroll price of 25 leaves 200 − 25 = 175 silver after buying.
            using var game = Session.WithSettings(("10 Chersonese/Scroll price", "25"));
            Assert.Contains(Listed + " - 25 silver", game.Run("shop " + Session.Store));
            game.Run("buy " + Session.Paper);
            Assert.Equal(175, game.Silver);
            game.Run("shop someoneElse");
            Merchant other = Object.FindObjectsOfType<Merchant>().Single(m => m.HolderUID == "someoneElse");
            Item paper = game.Player.Inventory.Pouch.Find(Session.Paper);
            // Another merchant values the same paper at 30, so the scroll price holds only at its
            // own store.
            Assert.Equal(30, paper.GetBuyValue(game.Player, other, true));
        }

        [Fact]
        public void ThePaperCannotBeSoldBackButOtherItemsCan()
        {
            using var game = new Session();
            // Item 100 is a Ration, which sells for 10 silver, unlike the paper.
            string sold = game.Run("shop " + Session.Store, "buy " + Session.Paper, "buy 100", "sell " + Session.Paper, "sell 100");
            Assert.Contains("Chersonese Bounty Paper cannot be sold.", sold);
            Assert.Contains("Sold Ration for 10 silver.", sold);
            Assert.True(game.Player.Inventory.Pouch.Find(Session.Paper));
            Assert.False(game.Player.Inventory.Pouch.Find(100));
        }

        [Fact]
        public void BuyingThePaperStartsTheRestockTimer()
        {
            using var game = new Session();
            // Buying another item does not start the timer.
            game.Run("wait 2", "shop " + Session.Store, "buy 100");
            Assert.Equal(0, game.Contract().NextRestock);
            // Bought at hour 2, the paper restocks at 2 + 48 = 50.
            Assert.Contains("Next stock at game hour 50", game.Run("buy " + Session.Paper));
            Assert.Equal(50, game.Contract().NextRestock);
            // At hour 49.5 the store still has none.
            Assert.DoesNotContain("Bounty Paper", game.Run("shop " + Session.Store, "wait 47.5", "shop " + Session.Store));
            // At hour 50 the paper is listed again.
            Assert.Contains(Listed, game.Run("wait 0.5", "shop " + Session.Store));
        }
    }
}
