/*
 * Checks that size is a power of two and that the buffer holds size×size interleaved RGB texels,
 * then returns the input array itself followed by each smaller level as a new array.
 */
using System.Collections.Generic;using ALRALOR.Shared.Sky.V5.Contracts;namespace ALRALOR.Shared.Sky.V5.Generation{/// <summary>Builds the mip chain of an RGB cube face by successive 2×2 box averages, down to 4×4.</summary>
/// <summary>
/// Size 16 yields levels 16, 8 and 4; a size of 4 or less returns only the face.
/// </summary>
public static class CubeMips{public static IReadOnlyList<float[]> Build(float[] face,int size){if(face==null)throw new System.ArgumentNullException(nameof(face));if(size<1||(size&(size-1))!=0)throw new System.ArgumentOutOfRangeException(nameof(size),"Power of two expected.");if(face.Length!=size*size*3)throw new System.ArgumentException("Face buffer size mismatch.",nameof(face));var list=new List<float[]>{face};for(int s=size;s>4;s/=2){float[] prev=list[list.Count-1];int ns=s/2;var buf=new float[ns*ns*3];for(int i=0;i<ns;i++)for(int j=0;j<ns;j++)for(int k=0;k<3;k++){float a=prev[(2*i*s+2*j)*3+k],b=prev[((2*i+1)*s+2*j)*3+k],c=prev[(2*i*s+2*j+1)*3+k],d=prev[((2*i+1)*s+2*j+1)*3+k];buf[(i*ns+j)*3+k]=0.25f*(a+b+c+d);}list.Add(buf);}return list;}}}
