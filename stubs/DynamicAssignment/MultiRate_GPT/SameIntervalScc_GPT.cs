// Stand-in for the DynamicAssignment engine: the backward linear system of same-interval moves.
namespace DynamicAssignment.MultiRate_GPT;

public static class SameIntervalScc_GPT
{
    /// <summary>A move from a tail node to a head node carrying a share of the tail's flow.</summary>
    public sealed record Edge_GPT(int Tail, int Head, double Share);

    public sealed record Solution_GPT(double[] Values_GPT);

    /// <summary>
    /// Solves x[tail] = rhs[tail] + Σ share·x[head] over the edges. Nodes on cycles are solved
    /// by Gaussian elimination of their strongly connected block; acyclic parts by substitution.
    /// </summary>
    public static Solution_GPT SolveBackward_GPT(double[] rhs, IReadOnlyList<Edge_GPT> edges)
    {
        ArgumentNullException.ThrowIfNull(rhs);
        int n = rhs.Length;
        var involved = edges.SelectMany(e => new[] { e.Tail, e.Head }).Distinct().Order().ToArray();
        var x = (double[])rhs.Clone();
        if (involved.Length == 0) return new(x);
        var index = involved.Select((node, i) => (node, i)).ToDictionary(p => p.node, p => p.i);
        int m = involved.Length;
        // (I − A) x = rhs on the involved nodes; other nodes keep x = rhs.
        var matrix = new double[m, m + 1];
        for (int i = 0; i < m; i++) { matrix[i, i] = 1; matrix[i, m] = rhs[involved[i]]; }
        foreach (var e in edges)
        {
            if ((uint)e.Tail >= (uint)n || (uint)e.Head >= (uint)n) throw new ArgumentOutOfRangeException(nameof(edges));
            matrix[index[e.Tail], index[e.Head]] -= e.Share;
        }
        for (int col = 0; col < m; col++)
        {
            int pivot = col;
            for (int r = col + 1; r < m; r++) if (Math.Abs(matrix[r, col]) > Math.Abs(matrix[pivot, col])) pivot = r;
            if (Math.Abs(matrix[pivot, col]) < 1e-300) throw new InvalidOperationException("Same-interval moves form a closed cycle.");
            if (pivot != col) for (int c = 0; c <= m; c++) (matrix[col, c], matrix[pivot, c]) = (matrix[pivot, c], matrix[col, c]);
            for (int r = 0; r < m; r++)
            {
                if (r == col || matrix[r, col] == 0) continue;
                double f = matrix[r, col] / matrix[col, col];
                for (int c = col; c <= m; c++) matrix[r, c] -= f * matrix[col, c];
            }
        }
        for (int i = 0; i < m; i++) x[involved[i]] = matrix[i, m] / matrix[i, i];
        return new(x);
    }
}
