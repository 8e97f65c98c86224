/*
 * Four grades from Excellent to Poor, with Excellent as the default value.
 */
namespace AlveRex.Models;

public enum ConnectionGrade
{
    Excellent,
    Good,
    Fair,
    Poor
}
