/*
 * A record for one located result: game, city, company, position and rotation coordinates, and a
 * source string, filled by the constructor and unpacked by Deconstruct in that order.
 */
namespace EclMapReader;

internal record Destination {
	public string game { get; init; }
	public string city { get; init; }
	public string company { get; init; }
	public double[] position { get; init; }
	public double[] rotation { get; init; }
	public string source { get; init; }

	public Destination(string game, string city, string company, double[] position, double[] rotation, string source) {
		this.game = game;
		this.city = city;
		this.company = company;
		// The arrays are kept as passed, not copied, so record equality compares them by
		// reference.
		this.position = position;
		this.rotation = rotation;
		this.source = source;
	}

	public void Deconstruct(out string game, out string city, out string company, out double[] position, out double[] rotation, out string source) {
		game = this.game;
		city = this.city;
		company = this.company;
		position = this.position;
		rotation = this.rotation;
		source = this.source;
	}
}
