/*
 * Carries a rating for a game. The values are set only through the constructor, since both setters
 * are private.
 */
namespace NORRARO.WebAPI.Contracts.DTO.Requests
{
    public class GameRatingDTO
    {
        public GameRatingDTO(int rating, int gameId)
        {
            Rating = rating;
            GameId = gameId;
        }
        public int GameId { get; private set; }
        public int Rating { get; private set; }
    }
}
