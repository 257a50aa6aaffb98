// Plain stand-in for the Results Studio traffic map style: draws GeoJSON LineString features as SVG
// paths, coloured and widened by a value (flow) relative to the largest one, with d3.
globalThis.brasaRixTrafficMap = {
  colour: (value, max) => d3.interpolateYlOrRd(max > 0 ? Math.min(1, (value ?? 0) / max) : 0),
  width: (value, max) => 1 + 5 * (max > 0 ? Math.min(1, (value ?? 0) / max) : 0),
  draw(svg, features, value) {
    const element = d3.select(svg), width = +element.attr('width'), height = +element.attr('height');
    const collection = { type: 'FeatureCollection', features };
    const projection = d3.geoMercator().fitExtent([[10, 10], [width - 10, height - 10]], collection);
    const max = d3.max(features, value) ?? 0;
    element.selectAll('path').data(features).join('path').attr('d', d3.geoPath(projection)).attr('fill', 'none')
      .attr('stroke', f => this.colour(value(f), max)).attr('stroke-width', f => this.width(value(f), max))
      .selectAll('title').data(f => [f]).join('title').text(f => (f.properties.name ?? f.properties.label ?? '') + ': ' + (value(f) ?? '–'));
    return projection;
  }
};
