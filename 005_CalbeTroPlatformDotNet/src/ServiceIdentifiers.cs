/*
 * Holds the fixed GUID keys that identify platform services such as menus, panes, images, windows
 * and bars; each value is read-only and set once, when the type is first used.
 */
using System;

namespace CalbeTro.Platform.DotNet
{
	/// <summary>
	/// Only static members are declared, so an instance carries no data and callers read the keys
	/// through the type name.
	/// </summary>
	public struct ServiceIdentifiers
	{
		public static readonly Guid UserInterfaceService			= new Guid("3A9F742A-3C8F-40B3-BCA3-E889BE147920");
		
		public static readonly Guid ApplicationUserInterfaceService	= new Guid("2A1F753B-3C8F-40B3-BCA3-E889BE147920");

		public static readonly Guid MenuService						= new Guid("8F481D93-B9B3-404E-98B8-4134FDAAC262");
		
		public static readonly Guid PaneService						= new Guid("EE66BE42-53C8-45F0-A687-8AE275B0D956");

		public static readonly Guid ImageService					= new Guid("744CFE40-480F-48E3-8C0F-FD30C9C43EBA");
		
		public static readonly Guid WindowManagerService			= new Guid("C768D64B-91D5-437A-A455-EBC46E379E37");

		public static readonly Guid ShortcutBarService				= new Guid("D6D1757B-2936-417F-862F-34730741DD47");
		
		public static readonly Guid StatusBarService					= new Guid("2B8C757F-E5ED-461A-8557-53A43EC0AD63"); 
		
		public static readonly Guid ProgressBarService				= new Guid("764AF0D1-9A05-46F2-81D6-C9301F2AAEF7");
		
		public static readonly Guid AboutBoxService					= new Guid("1D094265-872B-4200-B067-5F0DD1A33526");
		
		public static readonly Guid CaptionBarService				= new Guid("BEA174C3-DEB8-4ba1-B4B5-15B69B0FE029");

		public static readonly Guid FavouritesService;
	}
}
