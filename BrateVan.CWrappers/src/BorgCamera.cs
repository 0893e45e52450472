/*
 * Camera move, rotate and reset commands with fixed values 1 through 11.
 */
namespace BrateVan.CWrappers
{
	public enum BorgCamera
	{
		Left = 1,
		Right = 2,
		Forward = 3,
		Backward = 4,
		Down = 5,
		Up = 6,
		RotateLeft = 7,
		RotateRight = 8,
		RotateDown = 9,
		RotateUp = 10,
		Reset = 11
	}
}
