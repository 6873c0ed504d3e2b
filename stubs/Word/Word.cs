// Stand-in for Microsoft Word's interop assembly: the Word types the add-in embedded as interop types, here
// declared once (without TypeIdentifier) so the add-in and the host share them. Interop.cs declares the rest.
namespace Microsoft.Office.Interop.Word
{
    using System;
    using System.Collections;
    using System.Drawing.Design;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Shading percentages are stored in tenths of a percent: 0x7d is 125, i.e. 12.5%, and
    /// wdTextureSolid 0x3e8 is 1000, i.e. 100%. Negative values are line patterns, not densities.
    /// </summary>
    [Guid("0213F5F4-E991-3060-A73F-79E85BA560C1")]
    public enum WdTextureIndex
    {
        wdTexture10Percent = 100,
        wdTexture12Pt5Percent = 0x7d,
        wdTexture15Percent = 150,
        wdTexture17Pt5Percent = 0xaf,
        wdTexture20Percent = 200,
        wdTexture22Pt5Percent = 0xe1,
        wdTexture25Percent = 250,
        wdTexture27Pt5Percent = 0x113,
        wdTexture2Pt5Percent = 0x19,
        wdTexture30Percent = 300,
        wdTexture32Pt5Percent = 0x145,
        wdTexture35Percent = 350,
        wdTexture37Pt5Percent = 0x177,
        wdTexture40Percent = 400,
        wdTexture42Pt5Percent = 0x1a9,
        wdTexture45Percent = 450,
        wdTexture47Pt5Percent = 0x1db,
        wdTexture50Percent = 500,
        wdTexture52Pt5Percent = 0x20d,
        wdTexture55Percent = 550,
        wdTexture57Pt5Percent = 0x23f,
        wdTexture5Percent = 50,
        wdTexture60Percent = 600,
        wdTexture62Pt5Percent = 0x271,
        wdTexture65Percent = 650,
        wdTexture67Pt5Percent = 0x2a3,
        wdTexture70Percent = 700,
        wdTexture72Pt5Percent = 0x2d5,
        wdTexture75Percent = 750,
        wdTexture77Pt5Percent = 0x307,
        wdTexture7Pt5Percent = 0x4b,
        wdTexture80Percent = 800,
        wdTexture82Pt5Percent = 0x339,
        wdTexture85Percent = 850,
        wdTexture87Pt5Percent = 0x36b,
        wdTexture90Percent = 900,
        wdTexture92Pt5Percent = 0x39d,
        wdTexture95Percent = 950,
        wdTexture97Pt5Percent = 0x3cf,
        wdTextureCross = -11,
        wdTextureDarkCross = -5,
        wdTextureDarkDiagonalCross = -6,
        wdTextureDarkDiagonalDown = -3,
        wdTextureDarkDiagonalUp = -4,
        wdTextureDarkHorizontal = -1,
        wdTextureDarkVertical = -2,
        wdTextureDiagonalCross = -12,
        wdTextureDiagonalDown = -9,
        wdTextureDiagonalUp = -10,
        wdTextureHorizontal = -7,
        wdTextureNone = 0,
        wdTextureSolid = 0x3e8,
        wdTextureVertical = -8
    }

    [Guid("475FDD97-B63F-3209-8EB6-7250FE13BCDF")]
    public enum WdSelectionType
    {
        /// <summary>
        /// Only this member takes its value implicitly (0); moving it from first place would change
        /// that value.
        /// </summary>
        wdNoSelection,
        wdSelectionBlock = 6,
        wdSelectionColumn = 4,
        wdSelectionFrame = 3,
        wdSelectionInlineShape = 7,
        wdSelectionIP = 1,
        wdSelectionNormal = 2,
        wdSelectionRow = 5,
        wdSelectionShape = 8
    }

    /// <summary>
    /// An embedded interop type: the Guid and TypeIdentifier must match Word's, or casts from
    /// Word's COM objects to it fail.
    /// </summary>
    [ComImport, Guid("0002095C-0000-0000-C000-000000000046")]
    public interface Words : IEnumerable
    {
        [DispId(2)]
        int Count { [MethodImpl(MethodImplOptions.InternalCall), DispId(2)] get; }
        /// <summary>
        /// First, Last, Application, Creator and Parent come between Count and Item in Word's
        /// interface; the runtime leaves their five vtable slots to a method of this name.
        /// </summary>
        void _VtblGap1_5();
        /// <summary>
        /// DispId 0 makes this the default member. Word collections index from 1 to Count, not from
        /// 0.
        /// </summary>
        [DispId(0)]
        Microsoft.Office.Interop.Word.Range this[[In] int Index] { [MethodImpl(MethodImplOptions.InternalCall), DispId(0)] [return: MarshalAs(UnmanagedType.Interface)] get; }
    }
}
