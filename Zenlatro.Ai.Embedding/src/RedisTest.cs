namespace Zenlatro.Ai.Embedding
{
}
