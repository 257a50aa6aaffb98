/*
 * Pairs a baseline curb plan with its parking inventory in one record.
 */
namespace BrasaRix.Desktop;

using ParkingDesign_GPT;

sealed record ParkingInventoryDocument(CurbPlan_GPT Baseline, ParkingInventory_GPT Inventory);
