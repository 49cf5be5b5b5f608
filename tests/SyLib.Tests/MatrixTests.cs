/*
 * Checks matrix construction, element access, arithmetic, minors and the error codes raised for
 * wrong shapes, all through simplified text.
 */
using ioman;
using SyLib;
using Xunit;

public class MatrixTests
{
    [Fact]
    public void BuildsReadsAndComputes()
    {
        Assert.Equal("mat(1,0,0,1,2,2)", Formula.Simplified("identity(2)"));
        Assert.Equal("mat(0,0,0,0,0,0,2,3)", Formula.Simplified("matrix(2,3)"));
        Assert.Equal("mat(1,0,0,2,2,2)", Formula.Simplified("diag(mat(1,2,2,1))"));
        // stack puts the second matrix below the first, and augment puts it to the right.
        Assert.Equal("mat(1,2,3,4,2,2)", Formula.Simplified("stack(mat(1,2,1,2),mat(3,4,1,2))"));
        Assert.Equal("mat(1,3,2,4,2,2)", Formula.Simplified("augment(mat(1,2,2,1),mat(3,4,2,1))"));
        // This takes rows 1 to 2 and columns 2 to 3 of the 3 by 3 matrix.
        Assert.Equal("mat(2,3,5,6,2,2)", Formula.Simplified("submatrix(mat(1,2,3,4,5,6,7,8,9,3,3),1,2,2,3)"));
        Assert.Equal("3", Formula.Simplified("el(mat(1,2,3,4,2,2),2,1)"));
        // row gives a 1 by 2 matrix, and col gives a 2 by 1 matrix.
        Assert.Equal("mat(3,4,1,2)", Formula.Simplified("row(mat(1,2,3,4,2,2),2)"));
        Assert.Equal("mat(2,4,2,1)", Formula.Simplified("col(mat(1,2,3,4,2,2),2)"));
        Assert.Equal("3", Formula.Simplified("cols(mat(1,2,3,4,5,6,2,3))"));
        Assert.Equal("6", Formula.Simplified("length(mat(1,2,3,4,5,6,2,3))"));

        Assert.Equal("-2", Formula.Simplified("det(mat(1,2,3,4,2,2))"));
        // A power of -1 inverts: for rows 1 2 and 3 4 the determinant is -2, which gives -2, 1,
        // 3/2, -1/2.
        Assert.Equal("mat(-2,1,3/2,-1/2,2,2)", Formula.Simplified("mat(1,2,3,4,2,2)^-1"));
        Assert.Equal("mat(1,4,2,5,3,6,3,2)", Formula.Simplified("transpose(mat(1,2,3,4,5,6,2,3))"));
        Assert.Equal("2", Formula.Simplified("rank(mat(1,2,3,4,5,6,3,2))"));
        Assert.Equal("5", Formula.Simplified("tr(mat(1,2,3,4,2,2))"));
        Assert.Equal("mat(2,3,4,5,2,2)", Formula.Simplified("mat(1,2,3,4,2,2)+mat(1,1,1,1,2,2)"));
        Assert.Equal("mat(3,3,7,7,2,2)", Formula.Simplified("mat(1,2,3,4,2,2)*mat(1,1,1,1,2,2)"));
        Assert.Equal("mat(7,10,15,22,2,2)", Formula.Simplified("mat(1,2,3,4,2,2)^2"));
        // † gives the cross product of two 3 by 1 columns: (2*6-3*5, 3*4-1*6, 1*5-2*4) is (-3, 6,
        // -3).
        Assert.Equal("mat(-3,6,-3,3,1)", Formula.Simplified("mat(1,2,3,3,1)†mat(4,5,6,3,1)"));
        // Deleting row 1 and column 1 leaves rows 5 6 and 8 10, with determinant 2; alg(…,1,2) is
        // -(4*10-6*7), which is also 2.
        Assert.Equal("2", Formula.Simplified("minor(mat(1,2,3,4,5,6,7,8,10,3,3),1,1)"));
        Assert.Equal("2", Formula.Simplified("alg(mat(1,2,3,4,5,6,7,8,10,3,3),1,2)"));
        Assert.Equal("mat(5,6,8,10,2,2)", Formula.Simplified("vminor(mat(1,2,3,4,5,6,7,8,10,3,3),1,1)"));

        MMatrix m = (MMatrix)Expression.Parse("mat(1,2,3,4,2,2)");
        // GetInverse gives the same result as ^-1.
        Assert.Equal("mat(-2,1,3/2,-1/2,2,2)", m.GetInverse().ToString());
    }

    [Fact]
    public void RefusesWhatDoesNotFit()
    {
        // A non-square matrix has no determinant and raises ImpossibleMatrixForTrace.
        Assert.Equal(Error.ImpossibleMatrixForTrace, Assert.Throws<SSException>(() => Formula.Simplified("det(mat(1,2,3,4,5,6,2,3))")).Error);
        Assert.Equal(Error.CantComputeMatrices, Assert.Throws<SSException>(() => Formula.Simplified("mat(1,2,3,4,5,6,2,3)+mat(1,2,3,4,5,6,3,2)")).Error);
        Assert.Equal(Error.CantMultiplyMatrices, Assert.Throws<SSException>(() => Formula.Simplified("mat(1,2,3,4,5,6,2,3)*mat(1,2,3,4,5,6,2,3)")).Error);
        Assert.Equal(Error.NotInvertible, Assert.Throws<SSException>(() => Formula.Simplified("mat(1,2,2,4,2,2)^-1")).Error);
        // An index past the last row raises code 88, which has no name in Error.
        Assert.Equal((Error)88, Assert.Throws<SSException>(() => Formula.Simplified("el(mat(1,2,3,4,2,2),3,1)")).Error);
    }

    [Fact]
    public void PivotsKeepsSignsAndReachesMinors()
    {
        // The middle row has a zero where the second pivot falls, so the rows must be swapped; the
        // determinant is 3+4=7.
        Assert.Equal("7", Formula.Simplified("det(mat(1,2,3,0,0,-1,-2,3,2,3,3))"));
        Assert.Equal("mat(3/7,5/7,-2/7,2/7,8/7,1/7,0,-1,0,3,3)", Formula.Simplified("mat(1,2,3,0,0,-1,-2,3,2,3,3)^-1"));
        // A symbolic entry is carried into the inverse as 1/x.
        Assert.Equal("mat(0,1/x,1,0,2,2)", Formula.Simplified("mat(0,1,x,0,2,2)^-1"));
        Assert.Equal("1", Formula.Simplified("rank(mat(0,0,3,0,0,3,2,3))"));
        // For a 3 by 3 matrix, det(-M) is -det(M): here det(M) is -3, so the result is 3.
        Assert.Equal("3", Formula.Simplified("det(-mat(1,2,3,4,5,6,7,8,10,3,3))"));
        // Two 3 by 1 columns multiplied with * give a single number: -(4+10+18) is -32.
        Assert.Equal("-32", Formula.Simplified("(-mat(1,2,3,3,1))*mat(4,5,6,3,1)"));
        // A number added to a matrix is added to each entry.
        Assert.Equal("mat(-1,0,1,2,2,2)", Formula.Simplified("(-2)+mat(1,2,3,4,2,2)"));
        // minor without indices is left as it was written.
        Assert.Equal("minor(mat(1,2,3,4,2,2))", Formula.Simplified("minor(mat(1,2,3,4,2,2))"));
        Assert.Equal("mat(-1,3,-2,4,2,2)", Formula.Simplified("augment(-mat(1,2,2,1),mat(3,4,2,1))"));
        // An even power cancels the negation, so this equals the square of the inverse, which the
        // next lines build from the Inverse flag.
        Assert.Equal("mat(11/2,-5/2,-15/4,7/4,2,2)", Formula.Simplified("(-mat(1,2,3,4,2,2))^-2"));

        MMatrix inverse = (MMatrix)Expression.Parse("mat(1,2,3,4,2,2)");
        inverse.Inverse = true;
        Assert.Equal("mat(11/2,-5/2,-15/4,7/4,2,2)", (inverse ^ 2).ToString());
    }
}
