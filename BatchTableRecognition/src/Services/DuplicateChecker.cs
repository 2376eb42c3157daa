/*
 * Groups images whose perceptual hashes lie within a Hamming-distance threshold of each other.
 * Scan sets aside null entries and flat fingerprints, then links every pair of remaining hashes
 * that are close enough. Each connected set of linked images becomes a numbered DuplicateGroup,
 * and flat images are returned separately in DuplicateScanResult.
 */
using BatchTableRecognition.Core.ImageProcessing;
using BatchTableRecognition.Models;

namespace BatchTableRecognition.Services;

public sealed class DuplicateChecker
{
    public int Threshold { get; }

    /// <summary>
    /// Threshold is the largest distance still counted as a match and is inclusive: at the default
    /// of 8, hashes differing in 8 bits match and hashes differing in 9 do not.
    /// </summary>
    public DuplicateChecker(int threshold = 8) => Threshold = threshold;

    public DuplicateScanResult Scan(IReadOnlyList<(FileOcrItem? File, PerceptualHash.Fingerprint? Fingerprint)> items)
    {
        var groups = new List<DuplicateGroup>();
        var flatFiles = new List<FileOcrItem>();
        // With fewer than two entries nothing is examined, so even a flat fingerprint is not
        // reported.
        if (items is null || items.Count < 2)
        {
            return new DuplicateScanResult(groups, flatFiles);
        }

        var comparable = new List<(FileOcrItem File, ulong Hash, int OriginalIndex)>();
        for (var i = 0; i < items.Count; i++)
        {
            var (file, fingerprint) = items[i];
            if (file is null || fingerprint is null)
            {
                continue;
            }

            // Flat fingerprints go only to FlatFiles and are never compared.
            if (fingerprint.Value.IsFlat)
            {
                flatFiles.Add(file);
                continue;
            }

            // OriginalIndex keeps the input position so that members can later be reported in
            // input order.
            comparable.Add((file, fingerprint.Value.Hash, i));
        }

        if (comparable.Count < 2)
        {
            return new DuplicateScanResult(groups, flatFiles);
        }

        var count = comparable.Count;
        var adjacency = new List<(int Neighbor, int Distance)>[count];
        for (var i = 0; i < count; i++)
        {
            adjacency[i] = new List<(int, int)>();
        }

        // Every pair is compared once, which is O(n²). A close pair is stored on both nodes, so
        // the graph is undirected.
        for (var i = 0; i < count; i++)
        {
            for (var j = i + 1; j < count; j++)
            {
                var distance = PerceptualHash.HammingDistance(comparable[i].Hash, comparable[j].Hash);
                if (distance > Threshold)
                {
                    continue;
                }

                adjacency[i].Add((j, distance));
                adjacency[j].Add((i, distance));
            }
        }

        var visited = new bool[count];
        // A breadth-first search collects each connected component. Matching is transitive, so A
        // and C share a group when both are within the threshold of B, even if they are far from
        // each other. Nodes without neighbours are skipped.
        for (var startIndex = 0; startIndex < count; startIndex++)
        {
            if (visited[startIndex] || adjacency[startIndex].Count == 0)
            {
                continue;
            }

            var queue = new Queue<int>();
            var component = new List<int>();
            visited[startIndex] = true;
            queue.Enqueue(startIndex);
            while (queue.Count > 0)
            {
                var node = queue.Dequeue();
                component.Add(node);
                foreach (var (neighbor, _) in adjacency[node])
                {
                    if (visited[neighbor])
                    {
                        continue;
                    }

                    visited[neighbor] = true;
                    queue.Enqueue(neighbor);
                }
            }

            if (component.Count < 2)
            {
                continue;
            }

            // Groups are numbered from 1. The start node is always the lowest-index node of its
            // component, so groups follow the order of their earliest comparable file.
            var group = new DuplicateGroup { Index = groups.Count + 1 };
            component.Sort((a, b) => comparable[a].OriginalIndex.CompareTo(comparable[b].OriginalIndex));
            foreach (var nodeIndex in component)
            {
                // Each member records its closest neighbour, and every node here has at least one.
                // Neighbour lists are in ascending index order and OrderBy is stable, so equal
                // distances go to the lowest-index neighbour.
                var bestNeighbor = adjacency[nodeIndex].OrderBy(x => x.Distance).FirstOrDefault();
                var matchedFileName = adjacency[nodeIndex].Count > 0 ? comparable[bestNeighbor.Neighbor].File.FileName : null;
                group.Members.Add(new DuplicateMember(comparable[nodeIndex].File, bestNeighbor.Distance, matchedFileName));
            }

            groups.Add(group);
        }

        return new DuplicateScanResult(groups, flatFiles);
    }
}

/// <summary>
/// Holds the scan's groups and flat-image files and cannot be changed after construction. Both
/// lists are empty when the scan had fewer than two entries.
/// </summary>
public sealed class DuplicateScanResult
{
    public DuplicateScanResult(IReadOnlyList<DuplicateGroup> groups, IReadOnlyList<FileOcrItem> flatFiles)
    {
        Groups = groups;
        FlatFiles = flatFiles;
    }

    public IReadOnlyList<DuplicateGroup> Groups { get; }
    public IReadOnlyList<FileOcrItem> FlatFiles { get; }
}
