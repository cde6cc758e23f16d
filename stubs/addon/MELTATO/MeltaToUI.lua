-- Placeholder of the MELTATO plug-in (its maker's), standing in for it on this machine.
AuctionArbitrageDB = AuctionArbitrageDB or { ["scans"] = {} }
SLASH_MELTATO1 = "/meltato"
SlashCmdList["MELTATO"] = function()
    print("MELTATO: " .. #AuctionArbitrageDB.scans .. " scans; reference prices for " .. (MeltaToHistoryDB and MeltaToHistoryDB.market or "none"))
end
