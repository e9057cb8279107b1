placeholder pack
