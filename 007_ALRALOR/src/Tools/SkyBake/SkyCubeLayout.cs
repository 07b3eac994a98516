namespace ALRALOR.Tools.SkyBake;

// Крест развёртки куба 4 × 3 ячейки; пустые ячейки креста — вне куба.
// face — индекс грани SpectralSkyCube (0..5 — +X, −X, +Y, −Y, +Z, −Z).
public static class SkyCubeLayout {
    // Грань в ячейке, -1 — пусто. `col` x, `row` y.
    public static int FaceAt(int col, int row) {
        foreach (var (face, colCell, rowCell) in CrossCells)
            if (colCell == col && rowCell == row) return face;
        return -1;
    }

    /// <summary>
    /// Cross layout: +Y above, then −X, +Z, +X, −Z in the middle row, −Y below, all faces in column
    /// 1 except the middle row.
    /// </summary>
    public static readonly (int face, int col, int row)[] CrossCells = {
        (2, 1, 0), (1, 0, 1), (4, 1, 1), (0, 2, 1), (5, 3, 1), (3, 1, 2)
    };
}
