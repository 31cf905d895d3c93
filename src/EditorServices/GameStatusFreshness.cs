/*
 * Treats a game status as active only while the process runs, the response echoes a non-empty
 * expected request, the place ID is positive and the job ID is non-blank.
 */
namespace WorldClient.EditorServices;

/// <summary>A game status must match the request that was just sent.</summary>
public static class GameStatusFreshness
{
    public static bool IsActive(string responseRequest,
                                string expectedRequest,
                                long placeId,
                                string jobId,
                                bool processAlive)
        => processAlive &&
           !string.IsNullOrEmpty(expectedRequest) &&
           responseRequest == expectedRequest &&
           placeId > 0 &&
           !string.IsNullOrWhiteSpace(jobId);
}
