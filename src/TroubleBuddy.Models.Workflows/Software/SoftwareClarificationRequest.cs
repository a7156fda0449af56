namespace TroubleBuddy.Models.Workflows.Software;

/// <summary>
/// Parameters for the AI-driven software clarification step — bundles what the LLM
/// needs (the user's installation request and any prior AI response) into one call.
/// </summary>
/// <param name="UserPrompt">The user's software installation request, in natural language.</param>
/// <param name="AiResponse">The AI's previous response.</param>
public record SoftwareClarificationRequest(string UserPrompt, string AiResponse);
