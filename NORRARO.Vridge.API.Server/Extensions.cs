/*
 * Inclusive integer range test: true when lower <= number <= higher.
 */
namespace NORRARO.Vridge.API.Server {

  public static class Extensions {

    public static bool BetweenIncl(this int number, int lower, int higher) {
      return number >= lower && number <= higher;
    }

  }
}
