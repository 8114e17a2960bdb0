/*
 * Names the window/level presets, then gives the center and width of each anatomical preset in two
 * parallel enums matched by name.
 */
namespace LansaNix
{
	public enum LI_PREDEFINED_WL : int
	{
		/// <summary>
		/// LI_NONE is 0, the default of an unset field of this type; later members count up from 1.
		/// </summary>
		LI_NONE,				
		LI_ORIGINAL_WL,
		LI_AUTOMATIC_WL,
		LI_CUSTOM_WL,
		LI_SKULL_WL,
		LI_SKULL_PF_WL,
		LI_SOFT_TISSUES_WL,
		LI_LUNG_WL,
		LI_LUMBAR_WL,
		LI_BONE_WL
	}
    
    
	public enum LI_PREDEFINED_WINDOW_CENTER : int
	{
		/// <summary>
		/// Skull, skull PF and lumbar all share 35, so casting 35 back cannot tell them apart.
		/// </summary>
		LI_SKULL_WINDOW_CENTER         = 35,
		LI_SKULL_PF_WINDOW_CENTER      = 35,
		LI_SOFT_TISSUES_WINDOW_CENTER  = 30,
		LI_LUNG_WINDOW_CENTER          = -600,
		LI_LUMBAR_WINDOW_CENTER        = 35,
		LI_BONE_WINDOW_CENTER          = 400,
	}
    
    
	public enum LI_PREDEFINED_WINDOW_WIDTH : int
	{
		LI_SKULL_WINDOW_WIDTH          = 90,
		LI_SKULL_PF_WINDOW_WIDTH       = 120,
		LI_SOFT_TISSUES_WINDOW_WIDTH   = 300,
		LI_LUNG_WINDOW_WIDTH           = 1500,
		LI_LUMBAR_WINDOW_WIDTH         = 250,   
		LI_BONE_WINDOW_WIDTH           = 2000
	}
    
    
}
