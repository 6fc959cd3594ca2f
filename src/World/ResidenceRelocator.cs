/*
 * Matches residential buildings that want people with buildings that can give them away,
 * separately for each people type. Registrations collect until Flush settles them in one batch and
 * empties both lists.
 */
using Sweet_Transit.World.User;
using STVisual.Utility;

namespace Sweet_Transit.World;

public class ResidenceRelocator
{
    private GrowArray<ResidentialBuildingUser>[] requests;
    private GrowArray<ResidentialBuildingUser>[] providers;

    public ResidenceRelocator()
    {
        requests = GetArray();
        providers = GetArray();
    }

    public void Flush()
    {
        for (int i = 0; i < requests.Length; i++)
        {
            // The comparer is true when a has fewer inhabitants than b, and the j-th request is
            // then paired with the j-th provider.
            requests[i].Sort(SortRequests);
            // Pairs stop at the shorter list; 3 requests and 1 provider serve only the first
            // request, and the rest are dropped by the clear below, so they must register again.
            for (int j = 0; j < requests[i].Count && j < providers[i].Count; j++)
            {
                requests[i][j].GetPeopleFrom(providers[i][j]);
            }

            requests[i].Clear();
            providers[i].Clear();
        }
    }

    public void RegisterRequest(ResidentialBuildingUser residence)
    {
        // People_type indexes the per-type array, so it must be below Main.data.People.Length.
        requests[residence.People_type].Add(residence);
    }

    public void RegisterProvider(ResidentialBuildingUser residence)
    {
        providers[residence.People_type].Add(residence);
    }

    private static bool SortRequests(ResidentialBuildingUser a, ResidentialBuildingUser b) => 
        a.Inhabitants < b.Inhabitants;

    private static GrowArray<ResidentialBuildingUser>[] GetArray()
    {
        GrowArray<ResidentialBuildingUser>[] array = new GrowArray<ResidentialBuildingUser>[Main.data.People.Length];
        for (int i = 0; i < array.Length; i++)
        {
            array[i] = new GrowArray<ResidentialBuildingUser>(8);
        }
        return array;
    }
}
