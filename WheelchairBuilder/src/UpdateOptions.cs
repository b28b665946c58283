/*
 * Choices between updating to latest and updating or downgrading to required.
 */
namespace WheelchairBuilder
{
	public enum UpdateOptions
	{
		UpdateToLatestWhenUpdatingIsRequired = 0,
		UpdateToLatestEvenIfUpdatingIsNotRequired = 1,
		UpdateOrDowngradeToRequired = 2
	}
}
